namespace ZaldeTec.Migrations
{
    partial class SetCascadeDeleteForDashboardItemConditionalFromat
    {
    }
}
