/*
 * Increment settings that depend on a field expose that field's id.
 */
namespace ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

public interface IIncrementSettingsViewModelWithField
{
    int FieldId { get; }
}
