/*
 * Settings group that exposes its title through a method, plus its list of setting metadata.
 */
namespace ZaldeTec.Core.SerializationTypes;

public interface ISettingsGroupMetadata {
    string Title();
    IEnumerable<SettingMetadata> GetMetadatas();
}
