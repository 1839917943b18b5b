/*
 * Exposes the read-only field id used by increment settings.
 */
namespace ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

public interface IIncrementSettingsViewModelWithField
{
    public int FieldId { get; }
}
