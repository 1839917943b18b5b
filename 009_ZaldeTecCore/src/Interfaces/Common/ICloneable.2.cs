/*
 * Deep copy contract; out T lets a more derived copy type be used where a base one is expected.
 */
namespace ZaldeTec.Core.Interfaces.Common
{
    public interface ICloneable<out T>
    {
        T DeepCopy();
    }
}
