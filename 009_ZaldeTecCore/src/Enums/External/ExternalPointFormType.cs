/*
 * Four point marker shapes numbered 1 to 4, with no zero member.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalPointFormType
    {
        Triangle = 1,
        Square = 2,
        Star = 3,
        Circle = 4
    }
}
