/*
 * Finds a graph object for a GraphType by reflection, trying each IGraph type in the executing
 * assembly that has a non-public instance GraphType field; it returns null if none matches.
 */
using System;
using System.Linq;
using System.Reflection;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Graph;

namespace ZaldeTec.Infrastructure.Helpers;

public static class GraphRecordActivator
{
    public static IGraph CreateIGraphInstanceFromGraphType(GraphType graphType)
    {
        foreach (var currentType in Assembly.GetExecutingAssembly().GetTypes()
                     .Where(t => typeof(IGraph).IsAssignableFrom(t)))
        {
            var fieldInfo = currentType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(f => f.FieldType == typeof(GraphType));
            if (fieldInfo != null)
            {
                // The field value can only be read from an instance, so each candidate is created
                // before it is compared.
                if (Activator.CreateInstance(currentType, BindingFlags.OptionalParamBinding, null, null, null) is IGraph newInstance)
                {
                    var value = fieldInfo.GetValue(newInstance);
                    if (value != null && value.Equals(graphType))
                        return newInstance;
                }
            }
        }

        return null;
    }
}
