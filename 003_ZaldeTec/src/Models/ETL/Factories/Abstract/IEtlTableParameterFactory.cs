using ZaldeTec.Database.Entities.ETL;
namespace ZaldeTec.Models.ETL.Factories.Abstract;

/// <summary>
/// Фабрика по созданию объекта <see cref="EtlTableParameter"/>.
/// </summary>
public interface IEtlTableParameterFactory
{
    /// <summary>
    /// Создает параметр таблицы ETL с переданными значениями.
    /// </summary>
    /// <param name="etlTableId">Идентификатор таблицы ETL</param>
    /// <param name="name">Наименование параметра</param>
    /// <param name="value">Значение параметра</param>
    /// <returns>Новый объект параметра модели датасета</returns>
    EtlTableParameter Create(int etlTableId, string name, string value);
}
