/*
 * Declares one operation that turns a dashboard item's string-keyed data configurations and
 * additional configuration into formula items for one application.
 */
using System.Collections.Generic;
using System.Threading;

namespace ZaldeTec.Services.Interfaces
{
    public interface IFormulaExpressionsService
    {
        List<ZaldeTec.SerializationTypes.Formulas.FormulaItem> GetAllFormulasItem(Dictionary<string, ZaldeTec.Database.Models.DashboardItem.DataConfig> dataConfigs, ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional, int applicationId, CancellationToken cToken);
    }
}
