namespace ZaldeTec.Core.DTOs.DataSources;

/// <summary>
/// Represents an existing DataSource
/// </summary>
/// <param name="Id">The Unique system generated Id</param>
/// <param name="IsDirect">Whether the data source is a direct connection (read from source) or an ETL which extracts to a local database such as SQLITE</param>
public readonly record struct DataSourceDTO(int Id, bool IsDirect);
