using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.RulesDTOs;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces;


/// <summary>
/// Provides operations to audit rules to access data components (applications, dashboards, reports, etc.)
/// </summary>
public interface IAccessAuditor {

    /// <summary>
    /// Determines rules with specified <paramref name="paramsSearching"/>.
    /// </summary>
    /// <param name="paramsSearching"><see cref="ParamsSearchingAssociatedRulesDto"/> instance.</param>
    /// <param name="cToken"><see cref="CancellationToken"/> instance.</param>
    /// <returns>List of <see cref="RuleAssociatedDto"/>.</returns>    
    Task<IOperationResult<IEnumerable<RuleAssociatedDto>>> FindAssociatedRulesAsync(ParamsSearchingAssociatedRulesDto paramsSearching, CancellationToken cToken = default);

    /// <summary>
    /// Determines short rules with specified <paramref name="paramsSearching"/>.
    /// </summary>
    /// <param name="paramsSearching"><see cref="ParamsSearchingAssociatedRulesDto"/> instance.</param>
    /// <param name="cToken"><see cref="CancellationToken"/> instance.</param>
    /// <returns>List of <see cref="RuleAssociatedShortDto"/>.</returns>    
    Task<IOperationResult<IEnumerable<RuleAssociatedShortDto>>> FindAssociatedRulesForResourceAsync(ParamsSearchingAssociatedRulesForResourceDto paramsSearching, CancellationToken cToken = default);

    /// <summary>
    /// Collects fetched from different places access audit data
    /// </summary>
    /// <param name="auditParams"><see cref="ParamsAuditDataCollection"/></param>
    /// <param name="cToken"><see cref="CancellationToken"/> instance.</param>
    /// <returns>Operation object that contains <see cref="RulesAuditDto"/>.</returns>    
    Task<IOperationResult<RulesAuditDto>> CollectAccessAuditDataAsync(ParamsAuditDataCollection auditParams, CancellationToken cToken = default);
}
