/*
 * Two sourceable kinds stored in one byte. Both carry the same JSON tag and differ only by alias.
 */
using ZaldeTec.Core.JsonConverters.Enums;

namespace ZaldeTec.ViewModels.Etl.Sourceable;

public enum SourceableType : byte
{
    [JsonEnumName(Tag = SourceableTypeTags.POSTSourceableAPI, Alias = "dataset")] Dataset,

    [JsonEnumName(Tag = SourceableTypeTags.POSTSourceableAPI, Alias = "dataSource")]
    DataSource
}

public static class SourceableTypeTags
{
    /// <summary>
    /// nameof makes the tag text equal the constant's name, so renaming the constant changes the
    /// tag.
    /// </summary>
    public const string POSTSourceableAPI = nameof(POSTSourceableAPI);
}
