/*
 * Settings group with a title and metadata for each of its settings.
 */
namespace ZaldeTec.Core.SerializationTypes;

public interface ISettingsGroupMetadata
{
    string Title();
    IEnumerable<SettingMetadata> GetMetadatas();
}
