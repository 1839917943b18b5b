/*
 * Deep copy contract; the out modifier makes it covariant in T.
 */
namespace ZaldeTec.Core.Interfaces.Common;

public interface ICloneable<out T>
{
    T DeepCopy();
}
