using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;

/// <summary>
/// Фабрика для создания сущностей, которые могут заменять DataSet в модели.
/// </summary>
public interface IDataSetReplacerFactory
{
    /// <summary>
    /// Метод для создания сущности, которая может заменять DataSet в модели.
    /// </summary>
    /// <param name="application">Приложение.</param>
    /// <param name="currentDataSet">Текущий DataSet в модели.</param>
    /// <param name="targetDataSet">DataSet, который будет использоваться вместо текущего.</param>
    /// <param name="userId">Id пользователь.</param>
    /// <returns>Экземпляр класса, который хранит реализацию метода, который заменяет DataSet (i).</returns>
    IDataSetReplaceable CrateDataSetReplacer(
        Application application,
        DataSet currentDataSet,
        DataSet targetDataSet,
        string userId);
}
