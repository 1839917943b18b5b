/*
 * Distinguishes a column element from a row element; member names are lowercase, with implicit
 * values 0 and 1.
 */
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public enum ElementType
{
    column,
    row
}
