/*
 * Union mode: keep all rows (zero) or only coincidences.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalUnionMode
    {
        all = 0,
        coincidence = 1
    }
}
