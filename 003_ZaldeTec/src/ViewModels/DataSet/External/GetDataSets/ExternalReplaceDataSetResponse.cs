using ZaldeTec.ViewModels.DataSet.External.GetDataSet;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSets;

/// <summary>
/// Датасет.
/// </summary>
/// <param name="Id">Идентификатор.</param>
/// <param name="Name">Наименование.</param>
/// <param name="IsDirect">Является ли прямым датасетом, то есть такой, который кодом не обрабатывается.</param>
/// <param name="DataSourceId">Идентификатор источника данных.</param>
/// <param name="Fields">Поля.</param>
/// <param name="IsSelectPossible">Является ли SQL SELECT возможным.</param>
public sealed record ExternalReplaceDataSetResponse
{
    /// <summary>
    /// Идентификатор.
    /// </summary>
    public int Id { get; init; }

    /// <summary>
    /// Наименование.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// Является ли прямым датасетом, то есть такой, который кодом не обрабатывается.
    /// </summary>
    public bool IsDirect { get; init; }

    /// <summary>
    /// Идентификатор источника данных.
    /// </summary>
    public int DataSourceId { get; init; }

    /// <summary>
    /// Поля.
    /// </summary>
    public ExternalDataSetFieldResponse[] Fields { get; init; }

    /// <summary>
    /// Является ли SQL SELECT возможным.
    /// </summary>
    public bool IsSelectPossible { get; init; }
}
