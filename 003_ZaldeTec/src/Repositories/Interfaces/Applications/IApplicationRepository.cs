using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.RepositoryModel;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Interfaces.Applications
{
    /// <summary>
    /// Inherits the obsolete IGetByIdRepository and ICreateRepository contracts, so implementing or
    /// using this interface brings their obsolete warnings. Applications carry both an int internal
    /// id and a Guid external id, and most lookups come in both forms.
    /// </summary>
    public interface IApplicationRepository :
        IGetByIdRepository<int, OperationResult<ApplicationRepositoryModel>>,
        ICreateRepository<Application, int, OperationResult<Application>>
    {
        /// <summary>
        /// The OrDefault pair returns a default value for a missing app, so callers must check the
        /// result.
        /// </summary>
        Task<Application> GetAppOrDefaultAsync(Guid id, CancellationToken cToken = default);
        Task<Application> GetAppOrDefaultAsync(int id, CancellationToken cToken = default);

        /// <summary>
        /// Use this pair when the app must exist; the OrDefault pair covers optional lookups.
        /// </summary>
        Task<Application> GetAppAsync(Guid id, CancellationToken cToken = default);
        Task<Application> GetAppAsync(int id, CancellationToken cToken = default);

        /// <summary>
        /// Translate between internal int and external Guid ids; the result is null when there is
        /// no match.
        /// </summary>
        Task<Guid?> GetAppExternalIdOrNullAsync(int internalId, CancellationToken cToken = default);
        Task<int?> GetAppInternalIdOrNullAsync(Guid externalId, CancellationToken cToken = default);

        /// <summary>
        /// These return non-nullable ids, so a missing app cannot be reported as null.
        /// </summary>
        Task<Guid> GetAppExternalIdAsync(int internalId, CancellationToken cToken = default);
        Task<int> GetAppInternalIdAsync(Guid externalId, CancellationToken cToken = default);

        /// <summary>
        /// throwIfNotFound defaults to true. With false, the list may hold fewer apps than the ids
        /// given.
        /// </summary>
        Task<List<Application>> GetAppsAsync(IEnumerable<Guid> ids, bool throwIfNotFound = true,
            CancellationToken cToken = default);

        Task<List<Application>> GetAppsAsync(IEnumerable<int> ids, bool throwIfNotFound = true,
            CancellationToken cToken = default);

        /// <summary>
        /// Получить сопоставления внешних и внутренних id приложений
        /// </summary>
        /// <param name="ids">Внешние id приложений</param>
        /// <param name="throwIfAppNotFound">В случае если приложения с указанным id не найдены в бд - бросать исключение или нет</param>
        /// <param name="cToken"></param>
        Task<Dictionary<Guid, int>> GetExternalToInternalAppIdMapAsync(IEnumerable<Guid> ids,
            bool throwIfAppNotFound = true, CancellationToken cToken = default);

        /// <summary>
        /// Получить сопоставления внешних и внутренних id приложений
        /// </summary>
        /// <param name="ids">Внутренние id приложений</param>
        /// <param name="throwIfAppNotFound">В случае если приложения с указанным id не найдены в бд - бросать исключение или нет</param>
        /// <param name="cToken"></param>
        Task<Dictionary<int, Guid>> GetInternalToExternalAppIdMapAsync(IEnumerable<int> ids,
            bool throwIfAppNotFound = true, CancellationToken cToken = default);


        /// <summary>
        /// Попытаться получить объект приложения по заданным параметрам поиска
        /// </summary>
        /// <typeparam name="T">Тип объекта, который нужно получить из приложения</typeparam>
        /// <param name="predicate">Параметры поиска объекта приложения</param>
        /// <param name="include">
        /// Поля для включения в выборку объекта, которое является дочерним или включает в себя сущность приложения
        /// например: <br/>
        /// `Expression&lt;Func&lt;Question, object&gt;&gt; include = x => x.ApplicationParentDataSet.Application` вернет нам Вопрос, с
        ///  полем `ApplicationParentDataSet`, у которого под свойство включен Application
        /// </param>
        Task<T> GetApplicationElementAsync<T>(Expression<Func<T, bool>> predicate,
            Expression<Func<T, object>> include = default)
            where T : class;

        /// <summary>
        /// Like GetApplicationElementAsync, but returns all matches as a list. include defaults to
        /// null and follows the same rule.
        /// </summary>
        Task<List<T>> GetApplicationDataAsync<T>(Expression<Func<T, bool>> predicate,
            Expression<Func<T, object>> include = default)
            where T : class;
    }
}
