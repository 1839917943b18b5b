/*
 * Returns a list of dashboard items, each reduced to its id, name and graph type.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DashboardItemsListViewModel
{
    public List<DashboardItemMainInfoViewModel> Data { get; set; }
}

public sealed class DashboardItemMainInfoViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public GraphType GraphType { get; set; }
}
