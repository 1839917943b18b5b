/*
 * Data config schema split into measures and dimensions; measures is the zero default.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalGraphDataConfigSchemaType
    {
        measures = 0,
        dimensions = 1,
    }
}
