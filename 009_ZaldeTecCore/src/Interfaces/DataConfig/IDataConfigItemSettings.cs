/*
 * Item settings with an optional Width, where null is distinct from zero.
 */
namespace ZaldeTec.Core.Interfaces.DataConfig;

public interface IDataConfigItemSettings
{
    double? Width { get; set; }
}
