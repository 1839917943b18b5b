/*
 * Wraps the load result in Value. The other three properties always return null and are marked
 * obsolete as errors, so C# code cannot reference them, though they remain public read-only
 * properties.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostEtlLoad;

public sealed record ExternalAdminDataSetLoadResponse(ExternalAdminDataSetLoadResponseValue Value)
{
    [Obsolete("Только для обратной совместимости старого ответа. Всегда null", error: true)]

    public string ContentType { get => null; }
    [Obsolete("Только для обратной совместимости старого ответа. Всегда null", error: true)]

    public object SerializerSettings { get => null; }
    [Obsolete("Только для обратной совместимости старого ответа. Всегда null", error: true)]

    public int? StatusCode { get => null; }
}
