namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Состояние импорта из Active Directory по набору коннекторов.
/// </summary>
public enum CollectionActiveDirectoryImportStatus
{
    /// <summary>
    /// Импорт выполнен.
    /// </summary>
    Success,

    /// <summary>
    /// Не выбран ни один коннектор.
    /// </summary>
    NoSelectedConnectors,

    /// <summary>
    /// Сервер коннектора недоступен.
    /// </summary>
    NoConnectorServer,

    /// <summary>
    /// Все коннекторы отключены.
    /// </summary>
    AllConnectorsDisabled
}
