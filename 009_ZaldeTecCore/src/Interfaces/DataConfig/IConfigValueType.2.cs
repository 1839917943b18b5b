/*
 * Single settable ConfigValueType, named Type, for config data items.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.DataConfig;

public interface IConfigValueType
{
    public ConfigValueType Type { get; set; }
}
