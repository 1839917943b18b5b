/*
 * Resource kinds numbered 1 to 12, from directories and applications down to themes and
 * visualizations; zero names no resource.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalResourceType
    {
        Directory = 1,
        Application = 2,
        Dashboard = 3,
        DataSource = 4,
        DataSet = 5,
        User = 6,
        License = 7, //упразднено, в БД не сохраняется
        Model = 8,
        DataSetField = 9,
        DashboardItem = 10,
        Theme = 11,
        Visualization = 12
    }
}
