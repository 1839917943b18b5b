using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.DataSet;

namespace ZaldeTec.DTOs {
/// <summary>
/// Умная структура, содержащая связанную с датасетом информацию
/// </summary>
public sealed record DataSetRelatedDataDto
{
    /// <summary>
    /// Данные датасета
    /// </summary>
    public required DataSetRepositoryModel DataSet { get; init; }

    /// <summary>
    /// Поля датасета
    /// </summary>
    public required List<DataSetFieldRepositoryModel> Fields { get; init; }

    /// <summary>
    ///     Поле "Связь"
    /// </summary>
    public required ModelRelationshipRepositoryModel Relationship { get; init; }

    /// <summary>
    ///     Информация о таблице в модели приложения, в котором есть датасет
    /// </summary>
    public required ApplicationDataSetRepositoryModel ApplicationDataSet { get; init; }
}
}
