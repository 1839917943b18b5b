/*
 * Compares two instances of the same type and returns one record for each public instance property
 * whose value differs. It reflects over the compile-time type T, not the runtime type. Scalar
 * values are compared with object.Equals and recorded as their ToString text. Collections are
 * flattened by CollectionToString into comma-separated text and compared as strings, so a
 * reordered collection counts as a change. GetOneChangeParameter builds a one-entry list without
 * comparing anything.
 */
using ZaldeTec.Core.SerializationTypes;
using System.Reflection;

namespace ZaldeTec.Core.Infrastructure.Helpers;
public static class ChangedParameterRecordHelper
{
    public static List<ChangedParameterRecord> GetChangeParameters<T>(T oldEntity, T newEntity)
    {
        var nameof_T = nameof(T);
        ArgumentNullException.ThrowIfNull(oldEntity, nameof_T);
        ArgumentNullException.ThrowIfNull(newEntity, nameof_T);

        var properties = typeof(T)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var result = new List<ChangedParameterRecord>();

        foreach(var property in properties)
        {
            var oldValue = property.GetValue(oldEntity);
            var newValue = property.GetValue(newEntity);
            if(IsCollection(property.PropertyType))
            {
                string? oldCollection = CollectionToString(oldValue as System.Collections.IEnumerable);
                string? newCollection = CollectionToString(newValue as System.Collections.IEnumerable);
                // A null collection renders as an empty string, so a null collection and an empty
                // one compare equal and produce no record.
                if(!Equals(oldCollection, newCollection))
                {
                    result.Add(new(property.Name, oldCollection, newCollection));
                }
            }
            else if(!Equals(oldValue, newValue))
            {
                result.Add(new(property.Name, oldValue is not null ? oldValue.ToString() : null, newValue is not null ? newValue.ToString() : null));
            }
        }

        return result;
    }

    private static bool IsCollection(Type type)
        => typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type != typeof(string);

    private static string? CollectionToString(System.Collections.IEnumerable? collection)
    {
        if(collection is null)
            return string.Empty;

        var propertyNames = new[] { "Id", "Name", "Title", "Key" };

        var items = collection.Cast<object>().Select(x =>
        {
            // The first matching property in reflection order wins, not the order of the name
            // array. An item with Id 7 yields "7", and an item with none of these properties falls
            // back to its ToString.
            var prop = x.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                    .FirstOrDefault(p => propertyNames.Contains(p.Name));

            if(prop != null)
            {
                var val = prop.GetValue(x);
                return val?.ToString();
            }

            return x.ToString();
        });

        return string.Join(", ", items);
    }

    public static List<ChangedParameterRecord> GetOneChangeParameter(string name, string value)
        => [ new() { ParameterName = name, Value = value } ];
}
