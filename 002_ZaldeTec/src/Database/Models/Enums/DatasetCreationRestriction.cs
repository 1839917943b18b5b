namespace ZaldeTec.Database.Models.Enums;

public enum DatasetCreationRestriction
{
    /// <summary>
    /// Undefined is the default 0 and is kept apart from None (1), so an unset value differs from
    /// None.
    /// </summary>
    Undefined = default,
    None,

    /// <summary>
    /// Datasets from the connection (directly or through the dashboard) 
    /// can be created only through the data extraction mechanism.
    /// </summary>
    OnlyDataTransfer,

    /// <summary>
    /// Datasets from the connection (directly or through the dashboard) 
    /// can be created only by establishing a direct connection to the database.
    /// </summary>
    OnlyDirect,
    /// <summary>
    /// No dataset may be created from the connection (the system data warehouse's own source).
    /// </summary>
    Prohibited,
}
