/*
 * Serializes any source object to JSON text with default System.Text.Json options for AutoMapper;
 * a null source maps to null.
 */
using AutoMapper;
using System.Text.Json;

namespace ZaldeTec.Automapper.Converters;

public sealed class JsonStringTypeConverter : ITypeConverter<object, string>
{
    public string Convert(object source, string destination, ResolutionContext context)
    {
        if(source != null)
        {
            return JsonSerializer.Serialize(source);
        }
        return null;
    }
}
