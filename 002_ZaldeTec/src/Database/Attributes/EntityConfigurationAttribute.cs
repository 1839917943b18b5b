namespace ZaldeTec.Database.Attributes;

/// <summary>
/// Marks an IEntityTypeConfiguration class with the entity it configures. Only a marker: the
/// context applies configurations through ApplyConfigurationsFromAssembly.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class EntityConfigurationAttribute<TEntity> : Attribute
    where TEntity : class
{
}
