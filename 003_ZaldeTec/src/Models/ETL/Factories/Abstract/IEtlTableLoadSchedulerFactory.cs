using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Models.ETL.Factories.Abstract;

/// <summary>
/// Фабрика по созданию объекта планирования загрузки данных <see cref="EtlTableLoadScheduler"/>
/// </summary>
public interface IEtlTableLoadSchedulerFactory
{
    /// <summary>
    /// Создает планировщик загрузки данных с переданными параметрами.
    /// </summary>
    /// <param name="etlTableId">Идентификатор задачи подзагрузки данных</param>
    /// <param name="cronExpression">Выражение с расписанием</param>
    /// <param name="isEnabled">Включен</param>
    /// <param name="timeZone">Часовой пояс</param>
    /// <param name="incrementalType">Тип инкрементирования</param>
    /// <param name="incrementalFieldId">Значение, до которого загружены данные в процессе инкрементальной подгрузки</param>
    /// <param name="incrementalFieldOffset">
    /// Количество записей, которые не будут учтены при инкрементальной выгрузке.
    /// Не будет загружено: incrementalFieldOffsetValue - incrementalFieldOffset <= incrementalFieldValue
    /// </param>
    /// <returns>Новый объект параметра модели датасета</returns>
    EtlTableLoadScheduler Create(
        int etlTableId,
        string cronExpression,
        bool isEnabled,
        string timeZone,
        IncrementalTransferMode? incrementalType = default,
        int? incrementalFieldId = default,
        int? incrementalFieldOffset = default);
}
