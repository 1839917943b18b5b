using ZaldeTec.DTOs;

namespace ZaldeTec.ETL.SchemaBrowser.DTOs;

/// <summary>
/// DTO for the structure of database tables
/// </summary>
public sealed record DataSourceSchemaTreeDto
{
    /// <summary>
    /// Gets or sets the name of the schema
    /// </summary>
    public required string Name { get; set; }
    
    /// <summary>
    /// Gets or sets the alias of the schema
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// The list of available tables in the schema
    /// </summary>
    public required IList<DataSourceTableDto> Tables { get; set; }
}
