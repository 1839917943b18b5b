/*
 * Manages an application's variables through create, list, update and delete operations. It also
 * lets a user set override values for a variable and read them back for an application.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.Services.Interfaces;

public interface IVariablesService
{
    Task<IOperationResult> CreateAsync(VariableRequest entity, CancellationToken cToken = default);
    /// <summary>
    /// Lists by Guid application id, whereas the override lookup takes an int application id.
    /// </summary>
    Task<IOperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetAllAsync(Guid applicationId);
    Task<IOperationResult> UpdateAsync(int id, VariableRequest updatedVariable, CancellationToken cToken = default);
    /// <summary>
    /// Returns the concrete OperationResult, not the interface that create and update use.
    /// </summary>
    Task<OperationResult> DeleteAsync(int id);
    Task<IOperationResult<VariableOverrideDTO>> OverrideVariableForUserAsync(int variableId, string newValue, string userId, CancellationToken cToken = default);
    Task<IEnumerable<VariableOverrideDTO>> GetVariableOverridesAsync(int applicationId, string userId, CancellationToken cToken = default);
}
