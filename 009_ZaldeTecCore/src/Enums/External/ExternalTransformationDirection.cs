/*
 * Pairs top/bottom with uppercase/lowercase in one enum; top is the zero default.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalTransformationDirection
    {
        top = 0,
        bottom = 1,
        uppercase = 2,
        lowercase = 3,
    }
}
