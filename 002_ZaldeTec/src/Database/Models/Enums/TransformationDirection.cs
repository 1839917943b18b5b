/*
 * Lists the four directions a transformation can take: top, bottom, uppercase or lowercase.
 */
namespace ZaldeTec.Database.Models.Enums
{
    public enum TransformationDirection
    {
        top,
        bottom,
        uppercase,
        lowercase
    }
}
