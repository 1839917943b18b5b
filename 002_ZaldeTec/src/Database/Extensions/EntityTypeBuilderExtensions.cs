/*
 * Runs a configuration callback on an entity builder and returns the same builder, so
 * configuration calls can keep chaining.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ZaldeTec.Database.Extensions;

public static class EntityTypeBuilderExtensions
{
    public static EntityTypeBuilder<TEntity> AddIndex<TEntity>(this EntityTypeBuilder<TEntity> builder,
        Action<EntityTypeBuilder<TEntity>> action) where TEntity : class
    {
        action(builder);
        return builder;
    }
}
