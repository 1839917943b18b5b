using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.Core.Operations;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// All three methods return operation results, so failures come back inside the result. Rule search
/// has two forms: a general search, and one narrowed to a single resource, each with its own
/// parameter type.
/// </summary>
public interface IAccessAuditor
{
    /// <summary>
    /// Собирает информацию о доступах для аудита.
    /// </summary>
    /// <param name="paramsAuditCollection">Параметры сбора информации по доступам.</param>
    /// <param name="cToken"></param>
    /// <returns>Возвращает структурированный набор информации о доступах для аудита.</returns>
    Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataAsync(ParamsAuditDataCollection paramsAuditCollection, CancellationToken cToken = default);

    /// <summary>
    /// Осуществляет поиск анализируемых правил.
    /// </summary>
    /// <param name="paramsSearching">Параметры поиска анализируемых правил.</param>
    /// <param name="cToken"></param>
    /// <returns>Возвращает список анализируемых правил.</returns>
    Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesAsync(
        ParamsSearchingAssociatedRulesDto paramsSearching, CancellationToken cToken = default);

    /// <summary>
    /// Осуществляет поиск анализируемых правил, для конкретного ресурса.
    /// </summary>
    /// <param name="paramsSearching">Параметры поиска анализируемых правил.</param>
    /// <param name="cToken"></param>
    /// <returns>Возвращает список анализируемых правил.</returns>
    Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesForResourceAsync(
        ParamsSearchingAssociatedRulesForResourceDto paramsSearching, CancellationToken cToken = default);
}
