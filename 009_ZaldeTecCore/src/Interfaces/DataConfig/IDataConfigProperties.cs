/*
 * Wraps one Properties object whose type implements IDataConfigItemProperties.
 */
namespace ZaldeTec.Core.Interfaces.DataConfig;

public interface IDataConfigProperties<T> where T : IDataConfigItemProperties
{
    T Properties { get; set; }
}
