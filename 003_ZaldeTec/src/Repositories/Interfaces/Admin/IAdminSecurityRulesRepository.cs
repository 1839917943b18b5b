/*
 * Declares create, update, fetch by id, listing and delete for AdminSecurityRule entities, each
 * answer wrapped in OperationResult.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Admin;

namespace ZaldeTec.Repositories.Interfaces.Admin;

/// <summary>
/// Data access for admin security rules.
/// </summary>
public interface IAdminSecurityRulesRepository
{
    Task<OperationResult<AdminSecurityRule>> CreateAsync(AdminSecurityRule entity, CancellationToken cToken = default);

    Task<OperationResult<AdminSecurityRule>> UpdateAsync(int id, AdminSecurityRule entity, CancellationToken cToken = default);

    Task<OperationResult<AdminSecurityRule>> GetByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// Synchronous, and returns an IQueryable, so a caller can add filters, sorting or paging
    /// before enumerating it.
    /// </summary>
    OperationResult<IQueryable<AdminSecurityRule>> GetAllQueryable();

    Task<OperationResult<AdminSecurityRule>> DeleteByIdAsync(int id, CancellationToken cToken = default);
}
