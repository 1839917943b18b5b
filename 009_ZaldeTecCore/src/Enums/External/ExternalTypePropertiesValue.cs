/*
 * Whether a property value comes from a field or a formula.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalTypePropertiesValue
    {
        field = 0,
        formula = 1
    }  
}
