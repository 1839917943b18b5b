/*
 * Resource kinds numbered 1 to 12 in order; zero names no kind.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum ResourceType
{
    Directory = 1,
    Application,
    Dashboard,
    DataSource,
    DataSet,
    User,
    License,
    Model,
    DataSetField,
    DashboardItem,
    Theme,
    Visualization,
}
