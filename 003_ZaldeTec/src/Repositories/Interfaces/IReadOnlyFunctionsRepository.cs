using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Infrastructure.Helpers;
using System.Collections.Generic;

namespace ZaldeTec.Repositories.Interfaces
{
    /// <summary>
    /// Репозиторий для read-only операций функций
    /// </summary>
    public interface IReadOnlyFunctionsRepository
    {
        /// <summary>
        /// Получить все функции из базы данных
        /// </summary>
        /// <returns></returns>
        IEnumerable<Function> GetAllFunctions();


        /// <summary>
        /// Получить все функции для определенной группы функций
        /// </summary>
        /// <returns></returns>
        IEnumerable<Function> GetGroupFunctions(FunctionsGroup functionsGroup);

        /// <summary>
        /// Получить функции для определенной группы и поддержки базы данных
        /// </summary>
        /// <returns></returns>
        IEnumerable<Function> GetGroupFunctions(FunctionsGroup functionsGroup, DataBaseSupport dataBaseSupport);

        /// <summary>
        /// Получить функции для определенной группы и типа данных для функций
        /// </summary>
        /// <returns></returns>
        IEnumerable<Function> GetGroupFunctions(FunctionsGroup functionsGroup, DataSetFieldDataType functionDataType);
    }
}
