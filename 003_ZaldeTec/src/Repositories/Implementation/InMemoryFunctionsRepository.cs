/*
 * Builds a read-only catalogue of functions from the FunctionType enum and the FunctionAttribute
 * metadata on each value, grouped by FunctionsGroup. The constructor reads every enum value once
 * and stores one sequence per group. The query methods then look up a group and optionally narrow
 * it by database support or by the data type a function applies to.
 */
using ZaldeTec.Core.Attributes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Repositories.Interfaces;

namespace ZaldeTec.Repositories.Implementation;

public sealed class InMemoryFunctionsRepository : IReadOnlyFunctionsRepository
{
    private readonly Dictionary<FunctionsGroup, IEnumerable<Function>> _functionGroups;

    public InMemoryFunctionsRepository()
    {
        // Pairs each FunctionType with its FunctionAttribute; the tuple items are used below as
        // Item1 (the enum value) and Item2 (the attribute).
        var funcWithAttributes = Enum.GetValues(typeof(FunctionType)).Cast<FunctionType>().Select(x => (x, x.GetAttribute<FunctionAttribute>()));

        // Group No maps to an empty array, so its functions appear in no result. Other groups keep
        // a deferred Select, so each enumeration builds fresh Function objects.
        _functionGroups = funcWithAttributes.GroupBy(x => x.Item2.FunctionsGroup)
            .ToDictionary(k => k.Key, v =>
                v.Key != FunctionsGroup.No ?
                    v.Select(x => new Function(x.Item1)
                    {
                        ApplicableTo = x.Item2.ApplicableTo,
                        DataBaseSupport = x.Item2.DataBaseSupports.ToList(),
                        Descriptions = x.Item2.Descriptions,
                        Syntax = x.Item2.Syntax,
                        WithBrackets = x.Item2.WithBrackets
                    }) :
                    Array.Empty<Function>());
    }

    public IEnumerable<Function> GetAllFunctions()
    {
        return _functionGroups.Values.SelectMany(x => x);
    }

    public IEnumerable<Function> GetGroupFunctions(FunctionsGroup functionsGroup)
    {
        // The dictionary indexer throws KeyNotFoundException when no FunctionType carries the
        // requested group.
        return _functionGroups[functionsGroup];
    }

    public IEnumerable<Function> GetGroupFunctions(FunctionsGroup functionsGroup, DataBaseSupport dataBaseSupport)
    {
        // A function that lists DataBaseSupport.All matches every database.
        return _functionGroups[functionsGroup].Where(w => w.DataBaseSupport.Contains(DataBaseSupport.All) || w.DataBaseSupport.Contains(dataBaseSupport));
    }

    public IEnumerable<Function> GetGroupFunctions(FunctionsGroup functionsGroup, DataSetFieldDataType functionDataType)
    {
        return _functionGroups[functionsGroup].Where(f => f.ApplicableTo.Contains(functionDataType));
    }
}
