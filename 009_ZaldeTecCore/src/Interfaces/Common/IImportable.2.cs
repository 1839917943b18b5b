/*
 * Import to T through an AutoMapper IMapper, without the export settings flags.
 */
using AutoMapper;

namespace ZaldeTec.Core.Interfaces.Common
{
    public interface IImportable<T>
    {
        T Import(IMapper mapper);
    }
}
