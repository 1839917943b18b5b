/*
 * Keeps one handler for each concrete AbstractGraphTypeHandler subclass in that class's assembly.
 * The handlers are built once in the static constructor. Callers get copies looked up by
 * GraphType, and the line handler is used for any type that no handler claims.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZaldeTec.Core.Enums;
using ZaldeTec.GraphTypeHandlers;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers;

public static class GraphTypeHandlerHelper
{
    private const GraphType DEFAULT_GRAPH_TYPE = GraphType.line;

    internal static List<AbstractGraphTypeHandler> AllGraphTypeHandlers { get; } = new();

    static GraphTypeHandlerHelper()
    {
        var abstractType = typeof(AbstractGraphTypeHandler);
        var types = abstractType.Assembly.GetTypes()
            .Where(w => w.IsAbstract == false
                        && abstractType.IsAssignableFrom(w)
                        && w != abstractType
            ).ToArray();
        foreach (var type in types)
        {
            // Only a public parameterless constructor is found. A subclass without one makes the
            // static constructor throw, which shows up as TypeInitializationException on first use
            // of this class.
            var ci = type.GetConstructor(new Type[0]);
            if (ci == null) throw new Exception("GraphTypeHandler должен иметь конструктор без параметров");
            if (ci.Invoke(null) is AbstractGraphTypeHandler handler)
                AllGraphTypeHandlers.Add(handler);
        }
    }

    public static AbstractGraphTypeHandler GetGraphTypeHandlerByType(GraphType graphType)
    {
        var handler = AllGraphTypeHandlers.FirstOrDefault(f => f.GraphType == graphType);
        if (handler == null) handler = AllGraphTypeHandlers.First(f => f.GraphType == DEFAULT_GRAPH_TYPE);

        // Callers get the result of Copy, not the registered object; if no handler reports line
        // either, the First above throws InvalidOperationException.
        return handler.Copy();
    }

    public static bool NeedDummyField(GraphType? graphType, DataSourceType dataSourceType)
    {
        return graphType.HasValue && graphType == GraphType.pivot_table && dataSourceType == DataSourceType.ClickHouse;
    }

    public static bool IsGraphTypeBase(GraphType? graphType)
    {
        // Null gives false; an unregistered type is judged by the fallback line handler.
        return graphType.HasValue && GetGraphTypeHandlerByType(graphType.Value) is BaseGraphTypeHandler;
    }
}
