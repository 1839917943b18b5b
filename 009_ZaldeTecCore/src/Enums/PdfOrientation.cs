/*
 * EnumMember attributes set the lowercase serialized names landscape and portrait; Landscape is 0.
 */
namespace ZaldeTec.Core.Enums;

using System.Runtime.Serialization;

public enum PdfOrientation
{
    [EnumMember(Value = "landscape")]
    Landscape = 0,
    [EnumMember(Value = "portrait")]
    Portrait = 1,
}
