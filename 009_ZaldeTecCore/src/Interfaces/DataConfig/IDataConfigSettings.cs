/*
 * Wraps one Settings object whose type implements IDataConfigItemSettings.
 */
namespace ZaldeTec.Core.Interfaces.DataConfig;

public interface IDataConfigSettings<T> where T : IDataConfigItemSettings
{
    T Settings { get; set; }
}
