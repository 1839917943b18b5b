/*
 * Empty abstract base record shared by the data-config item property types.
 */
namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;

public abstract record AbstractBaseDataConfigItemProperties
{
}
