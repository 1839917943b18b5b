/*
 * Looks up Application records by integer key through the injected EF Core context and reports the
 * outcome as an operation result instead of throwing. A found entity becomes a success result, a
 * missing one a not-found result, and any exception during the lookup an error result holding it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Applications
{
    /// <summary>
    /// Репозиторий приложений
    /// </summary>
    public class ApplicationsRepository : IRepository<Application, Application>
    {
        /// <summary>
        /// Shared by all calls on this instance; the repository never creates or disposes it, so
        /// its lifetime belongs to whoever passes it in.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        public ApplicationsRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Callers should check the result status rather than expect an exception for a missing id
        /// or a failed query.
        /// </summary>
        public async Task<IOperationResult<Application>> GetAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // FindAsync first checks entities the context already tracks and only queries the
                // database when none matches. The key goes in a one-element array because
                // FindAsync takes composite key values.
                var entity = await _db.Set<Application>().FindAsync(new object?[] { id }, cToken);
                // When nothing matches, entity is null here, so the not-found result carries null.
                return entity != null ? OperationResult.Success(entity) : OperationResult.NotFound(entity);
            }
            catch (Exception ex)
            {
                // Every exception is caught, including an OperationCanceledException from cToken,
                // so cancellation also comes back as an error result.
                return OperationResult.Error<Application>(ex);
            }
        }

        /// <summary>
        /// Создает приложение
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
        public Task<IOperationResult<Application>> CreateAsync(Application entity, CancellationToken cToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Удаляет приложение
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
        public Task<IOperationResult<Application>> DeleteAsync(int id, CancellationToken cToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Удаляет приложение
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
        public Task<IOperationResult<Application>> DeleteAsync(Application entity, CancellationToken cToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Возвращает все приложения
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
        public Task<IOperationResult<IEnumerable<Application>>> GetAllAsync(CancellationToken cToken = default)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Обновляет данные приложения
        /// </summary>
        /// <exception cref="NotImplementedException"></exception>
        [Obsolete("Метод не реализован. Перед использованием необходимо написать реализацию.")]
        public Task<IOperationResult<Application>> UpdateAsync(int id, Application entity, CancellationToken cToken = default)
        {
            throw new NotImplementedException();
        }
    }
}
