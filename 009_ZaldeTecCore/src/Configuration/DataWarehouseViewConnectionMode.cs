namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Represents the type of available data warehouse connections.
/// </summary>
public enum DataWarehouseViewConnectionMode
{
    /// <summary>
    /// Get all the data warehouse connections.
    /// </summary>
    All,
    /// <summary>
    /// Get only the data warehouse connection.
    /// </summary>
    Dwh,
    /// <summary>
    /// Get all the direct v4 data warehouse connection.
    /// </summary>
    Direct,
}
