namespace ZaldeTec.Core.JsonConverters.Enums;

/// <summary>
/// Name of an enum member in JSON for one contract (the tag). A member may carry several, one
/// per tag; <see cref="JsonEnumTaggedConverterAttribute{TEnum}"/> picks those of its tag.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public sealed class JsonEnumName : Attribute
{
    /// <summary>
    /// The contract the alias belongs to.
    /// </summary>
    public string Tag { get; init; } = string.Empty;

    /// <summary>
    /// The member's name in JSON.
    /// </summary>
    public string Alias { get; init; } = string.Empty;
}
