/*
 * Turns any source object into JSON text using default System.Text.Json options; a null source
 * maps to null.
 */
using System.Text.Json;
using AutoMapper;

namespace ZaldeTec.Automapper.Converters;

public sealed class JsonStringTypeConverter : ITypeConverter<object, string>
{
    public string? Convert(object source, string destination, ResolutionContext context)
    {
        if (source != null)
            return JsonSerializer.Serialize(source);
        return null;
    }
}
