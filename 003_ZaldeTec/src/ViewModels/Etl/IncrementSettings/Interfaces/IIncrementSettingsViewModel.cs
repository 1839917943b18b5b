/*
 * Exposes the incremental transfer mode of increment settings as a read-only Type.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

public interface IIncrementSettingsViewModel
{
    public IncrementalTransferMode Type { get; }
}
