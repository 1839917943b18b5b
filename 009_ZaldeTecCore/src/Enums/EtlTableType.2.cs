namespace ZaldeTec.Core.Enums;

/// <summary>
/// Values run 0 to 3, with Dataset = 0 as the default.
/// </summary>
public enum EtlTableType
{
    /// <summary>
    /// Основная таблица-датасет
    /// </summary>
    Dataset = 0,

    /// <summary>
    /// Календарь
    /// </summary>
    Calendar = 1,

    /// <summary>
    /// Под-датасет
    /// </summary>
    SubDataset = 2,
    
    /// <summary>
    /// Таблица, в которой корневые под-датасеты
    /// </summary>
    SubDatasetsRoot = 3
}
