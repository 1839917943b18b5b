/*
 * Byte-backed source type whose members carry JSON names under the POSTSourceableAPI tag, with the
 * aliases "dataset" and "dataSource".
 */
using ZaldeTec.Core.JsonConverters.Enums;

namespace ZaldeTec.ViewModels.Etl.Sourceable;

public enum SourceableType : byte
{
    [JsonEnumName(Tag = SourceableTypeTags.POSTSourceableAPI, Alias = "dataset")]
    Dataset,
    [JsonEnumName(Tag = SourceableTypeTags.POSTSourceableAPI, Alias = "dataSource")]
    DataSource
}

/// <summary>
/// Holds the tag constant that the JsonEnumName attributes above refer to.
/// </summary>
public static class SourceableTypeTags
{
    public const string POSTSourceableAPI = "POSTSourceableAPI";
}
