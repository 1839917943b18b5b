using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services.Interfaces.AppModels;

/// <summary>
/// Интерфейс определяет тип отношения, используемый в модели.
/// </summary>
public interface IDeterminableRelationshipTypeInModel
{
    /// <summary>
    /// Метод для определения типа отношения, используемого в модели.
    /// </summary>
    /// <param name="applicationId">Id приложения.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Тип отношения, используемого в модели.</returns>
    Task<RelationshipTypeUsedInModel> DetermineRelationshipTypeUsedInModelAsync(
        int applicationId,
        CancellationToken cToken = default);
}
