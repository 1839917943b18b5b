/*
 * Adds a field offset, and through inheritance it also carries FieldId.
 */
namespace ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

public interface IIncrementSettingsViewModelWithOffset : IIncrementSettingsViewModelWithField
{
    int FieldOffset { get; }
}
