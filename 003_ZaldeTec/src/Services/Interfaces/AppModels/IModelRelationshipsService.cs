using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

namespace ZaldeTec.Services.Interfaces.AppModels;

/// <summary>
/// Сервис для работы с отношениями модели.
/// </summary>
public interface IModelRelationshipsService
{
    /// <summary>
    /// Метод для создания отношения модели.
    /// </summary>
    /// <param name="creationParams">Параметры, необходимые для создания нового отношения модели.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Созданное отношение.</returns>
    Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(
        ModelRelationshipCreationParams creationParams,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод для изменения отношения модели.
    /// </summary>
    /// <param name="relationshipId">Id отношения модели.</param>
    /// <param name="changeParams">Параметры, необходимые для изменения отношения модели.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Измененное отношение.</returns>
    Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(
        int relationshipId,
        ModelRelationshipChangeParams changeParams,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод для удаления отношения модели по id.
    /// </summary>
    /// <param name="relationshipId">Id отношения модели.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Результат операции.</returns>
    Task<IOperationResult> RemoveModelRelationshipByIdAsync(
        int relationshipId,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод для получения отношения модели по id.
    /// </summary>
    /// <param name="relationshipId">Id отношения модели.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Запрошенное отношение.</returns>
    Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(
        int relationshipId,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод для получения отношений приложения.
    /// </summary>
    /// <param name="applicationId">Id приложения.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Все отношения приложения.</returns>
    Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(
        int applicationId,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод для поиска невалидных отношений приложения.
    /// </summary>
    /// <param name="applicationId">Id приложения.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Все невалидные отношения модели.</returns>
    Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(
        int applicationId,
        CancellationToken cToken = default);
}
