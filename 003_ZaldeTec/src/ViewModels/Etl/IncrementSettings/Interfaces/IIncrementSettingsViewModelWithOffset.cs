/*
 * Adds a read-only field offset on top of the inherited field id.
 */
namespace ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

public interface IIncrementSettingsViewModelWithOffset : IIncrementSettingsViewModelWithField
{
    public int FieldOffset { get; }
}
