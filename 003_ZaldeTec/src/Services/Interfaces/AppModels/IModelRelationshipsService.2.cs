/*
 * Declares create, change, remove and lookup operations for relationships in an application's
 * model. Each member reports its outcome through an operation result rather than a bare value.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

namespace ZaldeTec.Services.Interfaces.AppModels;

public interface IModelRelationshipsService
{
    Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
        ModelRelationshipCreationParams creationParams, CancellationToken cToken = default);

    /// <summary>
    /// The relationship to change is chosen by id, and the new values travel separately in the
    /// change parameters.
    /// </summary>
    Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(int relationshipId,
        ModelRelationshipChangeParams changeParams, CancellationToken cToken = default);

    Task<IOperationResult> RemoveModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default);
    Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default);
    Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(int applicationId,
        CancellationToken cToken = default);
    /// <summary>
    /// Returns a separate InvalidModelRelationship type for the given application, distinct from
    /// the plain ModelRelationship results of the other lookups.
    /// </summary>
    Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(
        int applicationId, CancellationToken cToken = default);
}
