/*
 * Keeps one instance of every concrete AbstractGraphTypeHandler subclass found in that class's
 * assembly and hands out handlers by graph type, falling back to the pivot table handler for
 * unregistered types. It also answers two graph-type questions: whether a dummy field is needed
 * and whether a type is handled by a BaseGraphTypeHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.GraphTypeHandlers;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class GraphTypeHandlerHelper
    {
        private const GraphType DEFAULT_GRAPH_TYPE = GraphType.pivot_table;
        
        /// <summary>
        /// Filled once by the static constructor; each lookup below scans it in order.
        /// </summary>
        internal static List<AbstractGraphTypeHandler> AllGraphTypeHandlers { get; } = new();
        
        /// <summary>
        /// Runs on first use of the class; if it throws, every later use of the class fails with
        /// TypeInitializationException.
        /// </summary>
        static GraphTypeHandlerHelper()
        {
            foreach (var type in typeof(AbstractGraphTypeHandler).Assembly
                .GetTypes()
                .Where(w => !w.IsAbstract && typeof(AbstractGraphTypeHandler).IsAssignableFrom(w) && w != typeof(AbstractGraphTypeHandler))
                .ToArray())
            {
                // Type.EmptyTypes only finds a public parameterless constructor, so a handler with
                // only parameterized or non-public constructors stops registration.
                var constructor = type.GetConstructor(Type.EmptyTypes);
                if (constructor == null)
                {
                    throw new Exception("GraphTypeHandler должен иметь конструктор без параметров");
                }

                var graphTypeHandler = constructor.Invoke(null) as AbstractGraphTypeHandler;
                AllGraphTypeHandlers.Add(graphTypeHandler);
            }
        }

        /// <summary>
        /// Falls back to the pivot table handler when none matches; if that one is missing too,
        /// First throws InvalidOperationException. The result of Copy is returned, not the
        /// registered instance.
        /// </summary>
        public static AbstractGraphTypeHandler GetGraphTypeHandlerByType(GraphType graphType)
        {
            var handler = AllGraphTypeHandlers.FirstOrDefault(f => f.GraphType == graphType);
            if (handler == null)
            {
                handler = AllGraphTypeHandlers.First(f => f.GraphType == DEFAULT_GRAPH_TYPE);
            }

            return handler.Copy();
        }

        public static bool NeedDummyField(GraphType? graphType, DataSourceType dataSourceType)
        {
            // True only for a box plot on an MSSQL data source; a null graph type gives false.
            return graphType.HasValue && graphType.Value == GraphType.boxPlot && dataSourceType == DataSourceType.MSSQL;
        }

        public static bool IsGraphTypeBase(GraphType? graphType)
        {
            // An unregistered type resolves to the pivot table fallback, so the answer then
            // depends on that handler's class.
            return graphType.HasValue && GetGraphTypeHandlerByType(graphType.Value) is BaseGraphTypeHandler;
        }
    }
}
