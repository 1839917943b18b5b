/*
 * Lowercase section names for graph data: measures is 0, dimensions is 1.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum GraphDataConfigSchemaType
{
    measures,
    dimensions,
}
