using ZaldeTec.DTOs;

namespace ZaldeTec.ETL.SchemaBrowser.DTOs;

/// <summary>
/// DTO for the schema of a database
/// </summary>
public sealed record DataSourceSchemaDto : IHasAliasAndName
{
    /// <summary>
    /// Gets or sets the name of the schema
    /// </summary>
    public required string Name { get; set; }
    
    /// <summary>
    /// Gets or sets the alias of the schema
    /// </summary>
    public string? Alias { get; set; }
}
