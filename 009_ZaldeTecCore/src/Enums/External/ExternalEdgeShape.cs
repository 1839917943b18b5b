/*
 * Has one member, Arrow, numbered 1, so the default value 0 names no member.
 */
namespace ZaldeTec.Core.Enums.External;

public enum ExternalEdgeShape
{
    Arrow = 1
}
