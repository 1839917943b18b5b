/*
 * Wraps an incremental context with its concrete type name so the JSON shows which context it
 * holds; Serialize writes it with System.Text.Json defaults.
 */
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

using System.Text.Json;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct SerializableIncrementalContext
{
    public SerializableIncrementalContext() { }

    public SerializableIncrementalContext(IIncrementalContext context) : this()
    {
        // Short name without namespace, e.g. IncrementalContextWithField.
        Type = context.GetType().Name;
        // Typed as object, so the serializer writes the runtime type's properties.
        Context = context;
    }

    public string? Type { get; init; }

    public object? Context { get; init; }
}

public static class SerializableIncrementalContextHelper
{
    public static string Serialize(this SerializableIncrementalContext context)
        => JsonSerializer.Serialize(context);
}
