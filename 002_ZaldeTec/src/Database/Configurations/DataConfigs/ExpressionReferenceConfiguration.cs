/*
 * Two join configurations, each a unique composite index, keep one row per field and expression
 * pair and one row per parent and child expression pair; inserting a duplicate fails in the
 * database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Configurations.DataConfigs;

// One reference per pair (Recreate_Expression_Reference_And_Clear_Dublicate).
internal sealed class ExpressionFieldReferenceConfiguration : IEntityTypeConfiguration<ExpressionFieldReference>
{
    /// <summary>
    /// With DataSetFieldId first in the index, lookups by field alone can also use it.
    /// </summary>
    public void Configure(EntityTypeBuilder<ExpressionFieldReference> builder)
        => builder.HasIndex(e => new { e.DataSetFieldId, e.ExpressionId }).IsUnique();
}

internal sealed class NestedExpressionReferenceConfiguration : IEntityTypeConfiguration<NestedExpressionReference>
{
    /// <summary>
    /// Order matters, so (A, B) and (B, A) count as different rows.
    /// </summary>
    public void Configure(EntityTypeBuilder<NestedExpressionReference> builder)
        => builder.HasIndex(e => new { e.ParentId, e.ChildId }).IsUnique();
}
