/*
 * Loads a dashboard's items through the repository, skipping button, image and filter graph types,
 * and maps each row to a DashboardItem. A missing title falls back to the localized text keyed by
 * the graph type's name. A success status yields the mapped list, an exception status rethrows the
 * stored exception, and any other status yields an empty list.
 */
#nullable disable

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    public async Task<List<DashboardItem>> GetAsync(int dashboardId, CancellationToken cToken = default)
    {
        // The query matches rows whose DashboardId equals the argument and whose GraphType is
        // outside the three excluded types.
        OperationResult<List<DashboardItemModelRepository>> operationResult = await _dashboardItemRepository.GetAllWhereAsync(new()
        {
            DashboardId = new() { Equal = new(dashboardId) },
            GraphType = new()
            {
                NotContainsIn = new(new GraphType[] { GraphType.button, GraphType.image, GraphType.filter }),
            },
        }, cToken);

        // Statuses other than Success and Exception return an empty list instead of null, so
        // callers can enumerate the result without checking.
        return operationResult.Status switch
        {
            StatusOperation.Success =>
                operationResult.Result!.Select(s =>
                {
                    DashboardItem dashboardItem = new()
                    {
                        Id = s.Id,
                        Title = s.Title ?? _sharedLocalizer[s.GraphType.ToString()],
                        GraphType = s.GraphType
                    };

                    return dashboardItem;
                }).ToList(),
            StatusOperation.Exception => throw operationResult.Exception!,
            _ => new(),
        };
    }
}
