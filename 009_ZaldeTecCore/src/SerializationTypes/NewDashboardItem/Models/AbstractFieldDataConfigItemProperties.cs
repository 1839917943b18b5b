/*
 * Abstract base for field-bound data-config item properties that adds an optional dashboard item
 * field identifier.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Text;
global using System.Text.Json.Serialization;
global using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;

public abstract record AbstractFieldDataConfigItemProperties : AbstractBaseDataConfigItemProperties, IBaseDataConfigItemProperties
{
    /// <summary>
    /// Nullable, so an absent identifier stays null instead of becoming zero.
    /// </summary>
    public int? DashboardItemFieldId { get; set; }
}
