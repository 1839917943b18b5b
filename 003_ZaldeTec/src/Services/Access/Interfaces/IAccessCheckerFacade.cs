using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services.Access.Interfaces;

public interface IAccessCheckerFacade
{
    /// <summary>
    /// Проверить доступ пользователя к ресурсу
    /// </summary>
    /// <param name="resource">Ресурс доступ, к которому проверяется</param>
    /// <param name="accessOperation">Операция доступа</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<bool> CheckAsync<T, TId>(T resource, AllowOperationType accessOperation,
        string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// This is the same check with the operation placed first, which lets the resource be left out.
    /// The class constraint makes that default null.
    /// </summary>
    Task<bool> CheckAsync<T, TId>(AllowOperationType accessOperation,
        T resource = null, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Проверить доступ пользователя к ресурсу
    /// </summary>
    /// <param name="resourceId">Ресурс доступ, к которому проверяется</param>
    /// <param name="accessOperation">Операция доступа</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<bool> CheckAsync<T, TId>(TId resourceId, AllowOperationType accessOperation,
        string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    /// <summary>
    /// Проверить доступ пользователя к ресурсу
    /// </summary>
    /// <param name="resources">Список ресурсов доступ, к которому проверяется</param>
    /// <param name="accessOperation">Операция доступа</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<bool> CheckAllAccessResourcesAsync<T, TId>(
        IEnumerable<T> resources, AllowOperationType accessOperation,
        string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Включает в запрос, фильтр по доступу
    /// </summary>
    /// <param name="resourcesQuery">Запрос, мы котором необходимо добавить фильтр</param>
    /// <param name="accessOperation">Операция доступа</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<IQueryable<T>> AddAccessFilterAsync<T, TId>(
        IQueryable<T> resourcesQuery, AllowOperationType accessOperation,
        string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Из полученного списка, удаляет доступные пользователю по операции <paramref name="accessOperation"/>.
    /// </summary>
    /// <param name="resources">Перечень ресурсов, которых необходимо проверить.</param>
    /// <param name="accessOperation">Операция доступа</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<IEnumerable<T>> AddAccessFilterAsync<T, TId>(IEnumerable<T> resources,
        AllowOperationType accessOperation, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Из полученного списка, удаляет доступные пользователю по операции <paramref name="accessOperation"/>.
    /// </summary>
    /// <param name="resources">Перечень ресурсов, которых необходимо проверить.</param>
    /// <param name="accessOperation">Операция доступа</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <typeparam name="TEnumerable">Тип списка ресурсов.</typeparam>
    /// <returns></returns>
    Task<TEnumerable> AddAccessFilterAsync<T, TId, TEnumerable>(TEnumerable resources,
        AllowOperationType accessOperation, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>
        where TEnumerable : class, IEnumerable<T>;
    
    /// <summary>
    /// Получить список ресурсов, к которому у пользователя есть доступ к определённой операции.
    /// </summary>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <param name="accessOperation">Операция</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <returns></returns>
    Task<IEnumerable<T>> GetAccessibleResourcesAsync<T, TId>(AllowOperationType accessOperation, string userId = null,
        CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Получить перечень операций доступа, для этого ресурса
    /// </summary>
    /// <param name="resource">Ресурс</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync<T, TId>(T resource, string userId = null,
        CancellationToken cToken = default) where T : class, IEntity<TId>;

    /// <summary>
    /// Получить перечень операций доступа, для каждого ресурса
    /// </summary>
    /// <param name="resources">Переченть ресурсов</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<Dictionary<T, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync<T, TId>(
        IQueryable<T> resources, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Получить перечень операций доступа, для каждого ресурса
    /// </summary>
    /// <param name="resource">Ресурс</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<string> GetAccessOperationsStringAsync<T, TId>(T resource, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Получить перечень операций доступа, для каждого ресурса
    /// </summary>
    /// <param name="resources">Переченть ресурсов</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<Dictionary<T, string>> GetAccessOperationsStringAsync<T,TId>(IQueryable<T> resources, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
    
    /// <summary>
    /// Получить перечень операций доступа, для каждого ресурса
    /// </summary>
    /// <param name="resources">Переченть ресурсов</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<Dictionary<T, string>> GetAccessOperationsStringAsync<T,TId>(IEnumerable<T> resources, string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Получить перечень операций доступа, для каждого ресурса
    /// </summary>
    /// <param name="resources">Переченть ресурсов</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<Dictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IQueryable<T> resources,
        string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;

    /// <summary>
    /// Получить перечень операций доступа, для каждого ресурса
    /// </summary>
    /// <param name="resources">Переченть ресурсов</param>
    /// <param name="userId">
    /// Пользователь, доступ к ресурсу которого проверяется.
    /// Если не передавать, то берется текущий пользователь
    /// </param>
    /// <param name="cToken"></param>
    /// <typeparam name="T">Тип, ресурса</typeparam>
    /// <typeparam name="TId">Тип ID ресурса</typeparam>
    /// <returns></returns>
    Task<Dictionary<TId, string>> GetAccessOperationsStringWithIdAsync<T, TId>(IEnumerable<T> resources,
        string userId = null, CancellationToken cToken = default)
        where T : class, IEntity<TId>;
}
