using Microsoft.Extensions.Logging;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// What a dashboard duplication has copied so far, each keyed by the original's id: the items and
/// the image and button view settings, which the copied settings and actions are re-pointed to.
/// </summary>
public sealed class DuplicateCollectionsStats
{
    private readonly ILogger _logger;

    public DuplicateCollectionsStats(ILogger logger)
    {
        _logger = logger;
    }

    public Dictionary<int, DashboardItem> DashboardItems { get; } = [];

    public Dictionary<int, DashboardItemImageViewSettings> ImageViewSettings { get; } = [];

    public Dictionary<int, DashboardItemButtonViewSettings> ButtonViewSettings { get; } = [];
}
