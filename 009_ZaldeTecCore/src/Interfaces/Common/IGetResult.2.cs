/*
 * Single-method result getter; out T makes it covariant in the result type.
 */
namespace ZaldeTec.Core.Interfaces.Common
{
    public interface IGetResult<out T>
    {
        T GetResult();
    }
}
