namespace ZaldeTec.Core.Enums;

/// <summary>
/// Default is 0, and the database-specific fill variants take 1 to 3.
/// </summary>
public enum FillTransformationType
{
    Default = 0,

    /// <summary>
    /// Заполнение "Вниз (Apache)"
    /// </summary>
    Apache = 1,

    /// <summary>
    /// Заполнение "Вниз (ClickHouse)"
    /// </summary>
	Clickhouse = 2,

    /// <summary>
    /// Заполнение "Вниз (Oracle)"
    /// </summary>
	Oracle = 3
}
