using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.ExportsDTOs
{
    /// <summary>
    /// What to export of which applications and on whose behalf. With <see cref="IsAdminApi"/> the
    /// user's admin access to <see cref="PageType"/> for <see cref="OperationType"/> is checked.
    /// </summary>
    public sealed class ApplicationsDataExportOptionsDto
    {
        public ApplicationsDataExportOptionsDto(string userId, int[] appIds, bool needDataSource,
            bool exportSecurityRules, bool isAdmin, AdminPageType adminPageType, AllowOperationType operationType)
        {
            UserId = userId;
            ApplicationIds = appIds;
            NeedDataSourceExport = needDataSource;
            NeedSecurityRulesExport = exportSecurityRules;
            IsAdminApi = isAdmin;
            PageType = adminPageType;
            OperationType = operationType;
        }

        public string UserId { get; }

        public int[] ApplicationIds { get; }

        public bool NeedDataSourceExport { get; }

        public bool NeedSecurityRulesExport { get; }

        public bool IsAdminApi { get; }

        public AdminPageType PageType { get; }

        public AllowOperationType OperationType { get; }
    }
}
