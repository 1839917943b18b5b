/*
 * Abstract base holding the action type, which derived bookmark and navigation constructors
 * assign.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public abstract record CreateSettingAction
    {
        public DashboardItemActionType DashboardItemActionType { get; set; }
    }
}
