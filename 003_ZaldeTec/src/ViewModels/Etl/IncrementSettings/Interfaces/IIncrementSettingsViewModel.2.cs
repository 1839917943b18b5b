/*
 * Increment settings expose their incremental transfer mode as Type.
 */
using ZaldeTec.DataHandlers.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

public interface IIncrementSettingsViewModel
{
    IncrementalTransferMode Type { get; }
}
