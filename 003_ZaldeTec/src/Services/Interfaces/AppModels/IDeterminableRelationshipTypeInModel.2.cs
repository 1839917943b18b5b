using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services.Interfaces.AppModels;

/// <summary>
/// Callers pass only the application id; the relationships themselves are not supplied.
/// </summary>
public interface IDeterminableRelationshipTypeInModel
{
    /// <summary>
    /// По всем связям в модели определяет тип связей, используемый в модели
    /// </summary>
    Task<RelationshipTypeUsedInModel> DetermineRelationshipTypeUsedInModelAsync(int applicationId,
        CancellationToken cToken = default);
}
