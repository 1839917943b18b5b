/*
 * Export to T, mapped through an AutoMapper IMapper, with flags defaulting to Default.
 */
using AutoMapper;

namespace ZaldeTec.Core.Interfaces.Common
{
    public interface IExportable<T>
    {
        T Export(IMapper mapper,ExportSettingsEnum settings = ExportSettingsEnum.Default);
    }
}
