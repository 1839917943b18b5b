namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Набор данных, которым можно заменить набор данных приложения.
/// </summary>
public class ReplaceDataSetResponse
{
    /// <summary>
    /// Идентификатор.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Наименование.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Является ли прямым датасетом, то есть такой, который кодом не обрабатывается.
    /// </summary>
    public bool IsDirect { get; set; }

    /// <summary>
    /// Идентификатор источника данных.
    /// </summary>
    public int DataSourceId { get; set; }

    /// <summary>
    /// Поля.
    /// </summary>
    public DataSetFieldViewModel[] Fields { get; set; }

    /// <summary>
    /// Является ли SQL SELECT возможным.
    /// </summary>
    public bool IsSelectPossible { get; set; }
}
