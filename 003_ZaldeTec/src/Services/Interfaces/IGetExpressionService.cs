using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Интерфейс для работы с публичными переменными и формулами
/// </summary>
public interface IGetExpressionService
{
    /// <summary>
    /// Both the filter and the result shape match GetVariablesAsync. The result is the concrete
    /// OperationResult, not the interface.
    /// </summary>
    Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetPublicFormulasAsync(
        ExpressionApplicationReferenceRepositoryFilter filter,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Same filter type and result shape as GetPublicFormulasAsync, applied to variables.
    /// </summary>
    Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetVariablesAsync(
        ExpressionApplicationReferenceRepositoryFilter filter,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Получить DataSetField по id
    /// </summary>
    /// <exception cref="CustomExceptions.NotFoundException"></exception>
    Task<DataSetField> GetDataSetFieldByIdAsync(int id, CancellationToken cToken = default);
    
    /// <summary>
    /// Проверить, существует ли публичная формула с указанным ID
    /// </summary>
    /// <param name="id">ID публичной формулы</param>
    /// <param name="cToken">Токен отмены операции</param>
    /// <returns>true если публичная формула существует, false если нет</returns>
    Task<bool> IsPublicFormulaExistsAsync(int id, CancellationToken cToken = default);
}
