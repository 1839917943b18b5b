/*
 * Creates a dashboard on an admin's behalf only after two gates pass: the caller must hold Create
 * rights on the SpecialAPI admin page, and the dashboard's application must sit in a Personal
 * directory; the owner is then stamped and the save is handed to DashboardService.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.DashboardServices
{
    public sealed class DashboardManagerService
    {
        private readonly DashboardService _dashboardService;
        private readonly IApplicationService _applicationService;
        private readonly IAdminAccessRelationshipsService _accessService;

        #region Constructor

        public DashboardManagerService(IAdminAccessRelationshipsService accessService, DashboardService dashboardService, IApplicationService applicationService)
        {
            _accessService = accessService;
            _dashboardService = dashboardService;
            _applicationService = applicationService;
        }
        #endregion

        #region CRUD 
        /// <summary>
        /// Either failed gate returns an AccessDenied result instead of throwing, and the dashboard
        /// is left unmodified.
        /// </summary>
        public async Task<IOperationResult<Dashboard>> CreateDashboardByAdminAsync(string ownerId, Dashboard dashboard, CancellationToken cancellationToken = default)
        {
            var isAccess = await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);

            if (!isAccess)
            {
                return OperationResult.AccessDenied<Dashboard>();
            }

            var application = await _applicationService.GetApplicationByIdAsync(dashboard.ApplicationId);

            if (application.Result.Directory.DirectoryType != DirectoryType.Personal)
            {
                return OperationResult.AccessDenied<Dashboard>(); 
            }

            // The ownerId argument replaces any owner the incoming dashboard already carried.
            dashboard.OwnerId = ownerId;

            return await _dashboardService.CreateAsync(dashboard, cancellationToken);
        }
        #endregion
    }

}
