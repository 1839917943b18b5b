using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;
using System.Linq.Expressions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models;
using ZaldeTec.Models.ModelRelationships;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services.AppModels
{
    /// <summary>
    /// Абстрактный класс, использующийся в качестве типового решения для реализаций <see cref="IModelRelationshipsService"/>.
    /// </summary>
    public abstract class ModelRelationshipsServiceBase : ModelRelationshipsValidator, IModelRelationshipsService
    {
        /// <summary>
        /// Экземпляр препочитаемого контекста к базе данных ZALDETEC.
        /// </summary>
        protected readonly ZaldeTecDatabaseContext _db;

        /// <summary>
        /// Экземпляр сервиса обработчиков данных.
        /// </summary>
        protected readonly IDataHandlersService _dataHandlersService;

        /// <summary>
        /// Проверяет на существование связей слайсов датасету.
        /// </summary>
        /// <param name="leftFieldId">Идентификатор первого слайса, состоящий в связи.</param>
        /// <param name="rightFieldId">Идентификатор второго слайса, состоящий в связи.</param>
        /// <param name="applicationId">Идентификатор проверяемого приложения.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        protected abstract Task<bool> IsExistModelRelationshipAsync(int leftFieldId, int rightFieldId, int applicationId, CancellationToken cToken = default);

        #region Подписание интерфейса
        /// <summary>
        /// Every interface operation stays abstract here; each concrete service must supply all
        /// six.
        /// </summary>
        public abstract Task<IOperationResult<ModelRelationship>> CreateModelRelationshipAsync(ModelRelationshipCreationParams creationParams, CancellationToken cToken = default);
        public abstract Task<IOperationResult<ModelRelationship>> ChangeModelRelationshipAsync(int relationshipId, ModelRelationshipChangeParams changeParams, CancellationToken cToken = default);
        public abstract Task<IOperationResult> RemoveModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default);
        public abstract Task<IOperationResult<ModelRelationship>> GetModelRelationshipByIdAsync(int relationshipId, CancellationToken cToken = default);
        public abstract Task<IOperationResult<IEnumerable<InvalidModelRelationship>>> FindInvalidAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default);
        public abstract Task<IOperationResult<IEnumerable<ModelRelationship>>> GetAppModelRelationshipsAsync(int applicationId, CancellationToken cToken = default);
        #endregion
        
        /// <summary>
        /// The same context instance goes to the validator base and to this class, so validation
        /// and data access work through one context.
        /// </summary>
        public ModelRelationshipsServiceBase(ZaldeTecDatabaseContext dbContext, IDataHandlersService dataHandlersService)
            : base(dbContext)
        {
            _db = dbContext;
            _dataHandlersService = dataHandlersService;
        }

        #region Методы/Свойства статичные
        /// <summary>
        /// Отображно поле соединения сущности <see cref="DataSetField"/> в сущность <see cref="ModelRelationshipField"/>.
        /// </summary>
        /// <param name="source">Сущность-источник.</param>
        protected static ModelRelationshipField Map(DataSetField source)
        {
            return BasicApplicationMapper.MapToModelRelationshipField(source);
        }

        /// <summary>
        /// Определяет есть ли в базе указанное приложение.
        /// </summary>
        /// <param name="applicationId">Идентификатор приложения.</param>
        /// <param name="cToken">Токен отмены операции.</param>
        protected Task<bool> IsExistApplicationAsync(int applicationId, CancellationToken cToken = default)
        {
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);
            // AnyAsync asks only whether a row exists and loads no application data.
            return _db.Applications.AnyAsync(x => x.Id == applicationId, cToken);
        }

        /// <summary>
        /// Returned as an expression tree so EF Core can translate it into the database query
        /// instead of filtering in memory.
        /// </summary>
        protected static Expression<Func<ModelRelationshipBase, bool>> CreateExpressionCheckExistRelationship(int leftFieldId, int rightFieldId, int applicationId)
        {
            // A link matches whichever way its fields were stored, so left 5 and right 9 also
            // finds a stored link with left 9 and right 5. Only links of the given application
            // count.
            return x => x.ApplicationId == applicationId && (x.LeftFieldId == leftFieldId && x.RightFieldId == rightFieldId || x.LeftFieldId == rightFieldId && x.RightFieldId == leftFieldId);
        }
        #endregion
    }
}
