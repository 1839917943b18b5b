/*
 * Declares create, read, update and delete operations for application variables, plus per-user
 * overrides of a variable's value.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.Services.Interfaces
{
    public interface IVariablesService
    {
        Task<IOperationResult> CreateAsync(VariableRequest entity, CancellationToken cToken = default);
        /// <summary>
        /// Here the application is identified by a Guid, while GetVariableOverridesAsync takes an
        /// int application id.
        /// </summary>
        Task<IOperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetAllAsync(Guid applicationId);
        Task<IOperationResult> UpdateAsync(int id, VariableRequest updatedVariable, CancellationToken cToken = default);
        /// <summary>
        /// Returns the concrete OperationResult rather than the interface. Like GetAllAsync, it
        /// accepts no CancellationToken.
        /// </summary>
        Task<OperationResult> DeleteAsync(int id);
        Task<IOperationResult<VariableOverrideDTO>> OverrideVariableForUserAsync(int variableId, string newValue, string userId, CancellationToken cToken = default);
        Task<IEnumerable<VariableOverrideDTO>> GetVariableOverridesAsync(int applicationId, string userId, CancellationToken cToken = default);
    }
}
