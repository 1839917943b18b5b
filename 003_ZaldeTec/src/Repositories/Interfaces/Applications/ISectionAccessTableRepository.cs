/*
 * Declares the data access for section access tables: create, filtered listing, fetch by id,
 * update and delete of the table model, plus fetching by application id and removing or setting a
 * table's relationship.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Repositories.Implementation.Applications;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for section access table.
/// </summary>
public interface ISectionAccessTableRepository
{
    Task<OperationResult<SectionAccessTableRepositoryModel>> CreateAsync(SectionAccessTableRepositoryModel entity, CancellationToken cToken = default);

    Task<OperationResult<List<SectionAccessTableRepositoryModel>>> GetAllWhereAsync(SectionAccessTableRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default);

    Task<OperationResult<SectionAccessTableRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default);

    /// <summary>
    /// The input is its own type, UpdateSectionAccessTableRepositoryModel, while the result is the
    /// full SectionAccessTableRepositoryModel.
    /// </summary>
    Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int id, UpdateSectionAccessTableRepositoryModel entity, CancellationToken cToken = default);

    /// <summary>
    /// Keyed by an application id rather than a table id, and answers through the IOperationResult
    /// interface.
    /// </summary>
    Task<IOperationResult<SectionAccessTableRepositoryModel>> GetAsync(int applicationId, CancellationToken cToken = default);

    Task<IOperationResult> RemoveRelationshipAsync(int tableId, CancellationToken cToken = default);

    /// <summary>
    /// Takes a view model directly; its type is written with the full namespace.
    /// </summary>
    Task<IOperationResult> CreateOrUpdateRelationshipAsync(int tableId, ZaldeTec.ViewModels.Relations.SectionAccessTableRelationshipViewModel input, CancellationToken cToken = default);
}
