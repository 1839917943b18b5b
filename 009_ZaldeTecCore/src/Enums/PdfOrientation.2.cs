/*
 * EnumMember attributes give each orientation a lowercase serialized name, landscape or portrait.
 */
using System.Runtime.Serialization;

namespace ZaldeTec.Core.Enums
{
    public enum PdfOrientation
    {
        [EnumMember(Value = "landscape")]
        Landscape,

        [EnumMember(Value = "portrait")]
        Portrait
    }
}
