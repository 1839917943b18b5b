/*
 * Wraps an incremental context with its runtime type name so that Serialize can turn it into JSON.
 */
using System.Text.Json;

using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct SerializableIncrementalContext
{
    /// <summary>
    /// Holds only the short class name, for example "IncrementalContextWithField", without the
    /// namespace.
    /// </summary>
    public string? Type { get; init; } = null;
    /// <summary>
    /// Declared as object, so System.Text.Json writes the properties of the runtime context type.
    /// </summary>
    public object? Context { get; init; } = null;

    public SerializableIncrementalContext() { }

    public SerializableIncrementalContext(IIncrementalContext context) : this()
    {
        Type = context.GetType().Name;
        Context = context;
    }
}

public static class SerializableIncrementalContextHelper
{
    public static string Serialize(this SerializableIncrementalContext context) =>
        JsonSerializer.Serialize(context);
}
