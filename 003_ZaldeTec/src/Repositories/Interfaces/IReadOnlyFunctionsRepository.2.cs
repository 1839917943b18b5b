/*
 * Read-only lookup of function descriptors. It returns all of them, or those in one
 * FunctionsGroup, optionally narrowed by database support or by data set field data type.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using System.Collections.Generic;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Interfaces
{
    public interface IReadOnlyFunctionsRepository
    {
        IEnumerable<Core.Infrastructure.Helpers.Function> GetAllFunctions();

        /// <summary>
        /// The two-argument overloads add exactly one extra criterion; no overload combines both.
        /// </summary>
        IEnumerable<Core.Infrastructure.Helpers.Function> GetGroupFunctions(FunctionsGroup functionsGroup);
        IEnumerable<Core.Infrastructure.Helpers.Function> GetGroupFunctions(FunctionsGroup functionsGroup, DataBaseSupport dataBaseSupport);
        IEnumerable<Core.Infrastructure.Helpers.Function> GetGroupFunctions(FunctionsGroup functionsGroup, DataSetFieldDataType functionDataType);
    }
}
