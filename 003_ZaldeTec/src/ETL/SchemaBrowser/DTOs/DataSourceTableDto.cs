using ZaldeTec.DTOs;
using ZaldeTec.DTOs.DatasourceDTOs;

namespace ZaldeTec.ETL.SchemaBrowser.DTOs;

/// <summary>
/// DTO for database table
/// </summary>
public sealed record DataSourceTableDto : IHasAliasAndName
{
    /// <summary>
    /// Gets or sets the name of the table
    /// </summary>
    public required string Name { get; set; }
    
    /// <summary>
    /// Gets or sets the alias of the table
    /// </summary>
    public string? Alias { get; set; }

    /// <summary>
    /// The list of available database fields
    /// </summary>
    public IList<DataSourceFieldDto>? Fields { get; set; }
}
