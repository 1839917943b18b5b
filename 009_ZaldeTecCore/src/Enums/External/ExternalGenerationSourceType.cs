/*
 * Source kinds for external generation, numbered from 1, so default zero matches no member.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalGenerationSourceType
    {
        Layers = 1,
        Url = 2,
    }
}
