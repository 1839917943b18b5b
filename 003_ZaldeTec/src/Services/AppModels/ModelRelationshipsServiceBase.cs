using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ModelRelationship = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationship;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.AppModels;

/// <summary>
/// Сервис для работы с сущностями-зависимостями.
/// </summary>
public abstract class ModelRelationshipsServiceBase(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService)
    : ModelRelationshipsValidator(dbContext), IModelRelationshipsService, IInvalidRelationshipSearchable
{
    /// <summary>
    /// База данных
    /// </summary>
    protected readonly ZaldeTecDatabaseContext _db = dbContext;

    /// <summary>
    /// Сервис обработчиков данных
    /// </summary>
    protected readonly IDataHandlersService _dataHandlersService = dataHandlersService;

    ///<inheritdoc />
    public abstract Task<IOperationResult<ModelRelationship>> 
        CreateModelRelationshipAsync(ModelRelationshipCreationParams creationParams, CancellationToken cToken = default);

    ///<inheritdoc />
    public abstract Task<IOperationResult<ModelRelationship>> 
        ChangeModelRelationshipAsync(int relationshipId, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default);

    ///<inheritdoc />
    public abstract Task<IOperationResult> 
        RemoveModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default);

    ///<inheritdoc />
    public abstract Task<IOperationResult<ModelRelationship>> 
        GetModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default);

    ///<inheritdoc />
    public abstract Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> 
        FindInvalidAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default);
    
    ///<inheritdoc />
    public abstract Task<IOperationResult<IEnumerable<ModelRelationship>>> 
        GetAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default);
    
    ///<inheritdoc />
    public abstract Task<bool> CheckIsAllRelationshipsValidAsync(int applicationId, CancellationToken cToken = default);

    /// <summary>
    /// Проверим что уже есть такая связь в базе данных
    /// </summary>
    /// <param name="leftFieldId"></param>
    /// <param name="rightFieldId"></param>
    /// <param name="applicationId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    protected abstract Task<bool> IsExistModelRelationshipAsync(
        int leftFieldId, int rightFieldId, int applicationId, CancellationToken cToken = default);

    /// <summary>
    /// Преобразование поля из модели
    /// </summary>
    /// <param name="source">Модель</param>
    /// <returns></returns>
    protected static ModelRelationshipField Map(DataSetField source) =>
        ApplicationMapper.MapToModelRelationshipField(source);

    /// <summary>
    /// Проверим что сущность приложения существует в базе данных без загрузки её данных
    /// </summary>
    /// <param name="applicationId"></param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    protected Task<bool> IsExistApplicationAsync(int applicationId, CancellationToken cToken)
    {
        // The argument check runs before the query, so an id the helper refuses throws rather than
        // producing a false result or a database round trip.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);
        // AnyAsync is translated to an existence query, so no application row is loaded or
        // tracked. An unknown id yields false.
        return _db.Applications.AnyAsync(x => x.Id == applicationId, cToken);
    }

    /// <summary>
    /// Создаем выражение для проверки наличия связи
    /// </summary>
    /// <param name="leftFieldId"></param>
    /// <param name="rightFieldId"></param>
    /// <param name="applicationId"></param>
    /// <returns></returns>
    protected static Expression<Func<ModelRelationshipBase, bool>> 
        CreateExpressionCheckExistRelationship(int leftFieldId, int rightFieldId, int applicationId)
    {
        // Matches a link stored in either orientation, so (A, B) and (B, A) count as one link
        // within the same application. Because && binds tighter than ||, each field pair is
        // grouped without extra parentheses. When both field ids are equal, both branches match
        // the same row. Kept as an expression tree so Entity Framework Core can translate it to
        // SQL instead of filtering in memory.
        return x => x.ApplicationId == applicationId && 
                    (x.LeftFieldId == leftFieldId && x.RightFieldId == rightFieldId || 
                     x.LeftFieldId == rightFieldId && x.RightFieldId == leftFieldId);
    }
}
