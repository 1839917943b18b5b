/*
 * Looks up a graph record by its GraphType through reflection. It scans the IGraph implementations
 * in the assembly that defines GraphType and instantiates each one that has a non-public instance
 * GraphType field. It returns the first whose field equals the requested value, or null.
 */
using System.Reflection;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Graph;

namespace ZaldeTec.Infrastructure.Helpers;

public static class GraphRecordActivator
{
    public static IGraph? CreateIGraphInstanceFromGraphType(GraphType graphType)
    {
        var graphRecordTypes = typeof(GraphType).Assembly.GetTypes()
            .Where(t => typeof(IGraph).IsAssignableFrom(t));

        foreach (var type in graphRecordTypes)
        {
            var graphTypeField = type
                .GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f => f.FieldType == typeof(GraphType));

            if (graphTypeField != null)
            {
                // Null arguments with OptionalParamBinding allow a constructor that needs no
                // supplied arguments, so the field is read as construction leaves it.
                var graphRecord = (IGraph)Activator.CreateInstance(type, BindingFlags.OptionalParamBinding, null, null, null)!;

                var graphTypeValue = graphTypeField.GetValue(graphRecord);
                if (graphTypeValue != null && graphTypeValue.Equals(graphType))
                {
                    return graphRecord;
                }
            }
        }

        return null;
    }
}
