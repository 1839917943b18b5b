/*
 * Keeps one instance of every concrete AbstractGraphTypeHandler subclass found in the handler base
 * class's assembly, built once by the static constructor. It then hands out copies chosen by
 * GraphType. If no handler matches, the lookup falls back to the handler for the line type.
 */
using ZaldeTec.GraphTypeHandlers;
using ZaldeTec.Models.Enums;
using System.Reflection;
using System.Linq;
using System;

namespace ZaldeTec.Helpers
{
    public static class GraphTypeHandlerHelper
    {
        private const GraphType DEFAULT_GRAPH_TYPE = GraphType.line;

        internal static System.Collections.Generic.List<AbstractGraphTypeHandler> AllGraphTypeHandlers { get; }

        /// <summary>
        /// Each concrete handler needs a public parameterless constructor, because GetConstructor
        /// with an empty type array looks only for that one.
        /// </summary>
        static GraphTypeHandlerHelper()
        {
            AllGraphTypeHandlers = new System.Collections.Generic.List<AbstractGraphTypeHandler>();
            //получаем перечень всех заполнителей данных для метрик
            var graphFieldsHandlerTypes = typeof(AbstractGraphTypeHandler).Assembly.GetTypes()
                    .Where(w => !w.IsAbstract && typeof(AbstractGraphTypeHandler).IsAssignableFrom(w) && w != typeof(AbstractGraphTypeHandler)).ToArray();

            foreach (var gfhType in graphFieldsHandlerTypes)
            {
                //получем конструктор для создания заполнителя данных
                ConstructorInfo graphFieldsHandlerConstructor = gfhType.GetConstructor(new Type[0]);
                //создаем заполнитель данных и добавляем в кэш
                var newGfh = graphFieldsHandlerConstructor.Invoke(null) as AbstractGraphTypeHandler;
                AllGraphTypeHandlers.Add(newGfh);
            }
        }

        public static AbstractGraphTypeHandler GetGraphTypeHandlerByType(GraphType graphType)
        {
            // If two handlers report the same GraphType, the earlier one in the list wins, and the
            // list follows the order GetTypes returned.
            var graphTypeHandlerProcessor = AllGraphTypeHandlers.FirstOrDefault(f => f.GraphType == graphType);
            if (graphTypeHandlerProcessor == null)
                graphTypeHandlerProcessor = AllGraphTypeHandlers.First(f => f.GraphType == DEFAULT_GRAPH_TYPE);
            // Callers receive the result of Copy on the cached instance, not the list entry
            // itself.
            return graphTypeHandlerProcessor.Copy();
        }

        /// <summary>
        /// Returns true only for pivot_table; a null graph type gives false.
        /// </summary>
        public static bool NeedDummyField(GraphType? graphType)
        {
            return graphType is GraphType.pivot_table;
        }
    }
}
