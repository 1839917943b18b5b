using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;

/// <summary>
/// Интерфейс указывает, что сущность может заменить исходный DataSet в модели на указанный.
/// </summary>
public interface IDataSetReplaceable
{
    /// <summary>
    /// Метод для замены текущего DataSet в модели на указанный.
    /// </summary>
    /// <param name="cToken">Токен отмены.</param>
    Task ReplaceDataSetAsync(CancellationToken cToken = default);
}
