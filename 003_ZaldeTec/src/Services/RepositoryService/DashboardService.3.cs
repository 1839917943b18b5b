/*
 * Builds unsaved copies of the child view settings that belong to one dashboard item base settings
 * record, pointing each copy at a new base settings id. Variable control copies take their
 * expression id from a map of old ids to replacement expressions, and keep the old id when the map
 * has no entry. Button copies come back keyed by the source row's Id.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardService
    {
        public static readonly GraphType[] REMOVE_JS_ITEMS =
        {
            GraphType.Filter, GraphType.FilterButton
        };

        private ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings.DashboardItemVariableControlViewSettings[] GetVariableControlSettingsDuplicates(
            int originalBaseId,
            int newBaseSettingId,
            Dictionary<int, Expression> idToExpressionMap)
        {
            // Projecting only ExpressionId and calling ToArray runs the database query first. The
            // mapping that follows runs in memory, where the dictionary lookup is allowed.
            return _db.DashboardItemVariableControlViewSettings
                      .Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                      .Select(x => new
                      {
                          x.ExpressionId
                      })
                      .AsNoTracking()
                      .ToArray()
                      .Select(x =>
                      {
                          // With a map of {5 → expression with Id 12}, a source id of 5 becomes
                          // 12, 7 stays 7, and null stays null.
                          var expressionId = x.ExpressionId != null
                                                 ? idToExpressionMap.TryGetValue(x.ExpressionId.Value, out var expr)
                                                       ? expr.Id
                                                       : x.ExpressionId.Value
                                                 : default(int?);
                          return new DashboardItemVariableControlViewSettings
                          {
                              DashboardItemBaseViewSettingsId = newBaseSettingId,
                              ExpressionId = expressionId
                          };
                      })
                      .ToArray();
        }


        private Task<Dictionary<int, DashboardItemButtonViewSettings>> GetButtonViewSettingsDuplicatesAsync(
            int originalBaseId,
            int newBaseSettingId,
            CancellationToken cToken)
        {
            // Keying by the source Id lets callers pair each original button with its copy. Each
            // copy sets only the base settings id, so its other properties keep their defaults.
            return _db.DashboardItemButtonViewSettings.Where(x => x.DashboardItemBaseViewSettingsId == originalBaseId)
                      .AsNoTracking()
                      .ToDictionaryAsync(x => x.Id,
                                         x => new DashboardItemButtonViewSettings
                                         {
                                             DashboardItemBaseViewSettingsId = newBaseSettingId
                                         },
                                         cToken);
        }
    }
}
