using AutoMapper;

namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// Represents an interface for exporting objects.
/// </summary>
/// <typeparam name="T">The type of object to export.</typeparam>
public interface IExportable<T>
{
    /// <summary>
    /// Exports an object using the provided mapper and export settings.
    /// </summary>
    /// <param name="mapper">The mapper used for exporting the object.</param>
    /// <param name="settings">The export settings.</param>
    /// <returns>The exported object.</returns>
    T Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.Default);
}
