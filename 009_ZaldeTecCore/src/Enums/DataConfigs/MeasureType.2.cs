/*
 * Measure roles with implicit values starting at Values = 0. Seven members carry snake_case
 * Description strings such as "values_min", while Values, Sizes and System have none.
 */
using System.ComponentModel;

namespace ZaldeTec.Core.Enums.DataConfigs
{
    public enum MeasureType
    {
        Values, 
        
        [Description("values_x")]
        ValuesX,
        [Description("values_y")]
        ValuesY,
        [Description("values_min")]
        ValuesMin,
        [Description("values_max")]
        ValuesMax,
        [Description("values_target")]
        ValuesTarget,
        [Description("values_line")]
        ValuesLine,
        [Description("values_bar")]
        ValuesBar,
        Sizes,
        System
    }
}
