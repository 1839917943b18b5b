using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.DataConfig;

/// <summary>
/// Represents a configuration value with a type
/// </summary>
public interface IConfigValueType
{
    /// <summary>
    /// Represents a type of value.
    /// <para>Exists</para>
    /// <para>0 - Absent</para>
    /// <para>1 - Present</para>
    /// </summary>
    ConfigValueType Type { get; set; }
}
