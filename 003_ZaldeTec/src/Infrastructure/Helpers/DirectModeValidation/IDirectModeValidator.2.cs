using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Infrastructure.Helpers.DirectModeValidation;

/// <summary>
/// Используется для проверки БД, в которой используется прямой режим загрузки данных.
/// Как минимум запрещена вставка данных в по строчный режим, т.к. возможна загрузка исчезающе малого количества строк, что 
/// может быть недопустимо в случае "прямой" загрузки в резльных БД (PG, CH, MS SQL
/// </summary>
public interface IDirectModeValidator
{
    /// <summary>
    /// Метод проверяет, нужно ли использовать "прямую" вставку в данные в выбранную СУБД.
    /// </summary>
    bool IsDirectModeForbidden(DataSourceType dataSourceType);

    /// <summary>
    /// Метод делает точно такй же результат, как и если бы мы имели на входе ошировочный тип возврата операции(OperationResult).
    /// </summary>
    /// <returns>Результат валидации в случае неудачи</returns>
    IOperationResult<int> GetExeptionOperationResult(DataSourceType dataSourceType);

    /// <summary>
    /// Метод делает точно такй же результат, как и если бы мы имели на входе ошировочный тип возврата операции(OperationResult).
    /// </summary>
    /// <returns>Результат валидации в случае неудачи</returns>
    IOperationResult<CreateDataSetResponse> GetExeptionOperationResult<CreateDataSetResponse>(DataSourceType dataSourceType);
}
