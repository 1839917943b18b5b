/*
 * Updates an existing application's related data and its settings, checking directory and resource
 * permissions before any change is written. The first method loads the application by external id
 * with its directory, data sources and data sets. It checks personal access to the directory and
 * read access on the linked data sets; for admins it also confirms that the requested ids exist.
 * Every refusal or exception becomes a security audit record. The second method checks rights on a
 * target directory and moves the application there, then updates its access policies, refresh
 * schedule, capture fields and approval workflow, saves, and merges the policy result.
 */
using ZaldeTec.Core.Networking.Authentication;
using Hangfire;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Enums.ApprovmentWorkflow;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.DirectoryServices.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationManagerService
    {
        /// <summary>
        /// Looks up the application by ExternalId and saves the submitted related data through the
        /// application service, which also supplies the result on success; each early return is
        /// preceded by a failure audit record.
        /// </summary>
        public async Task<IOperationResult> CreateApplicationAsync(
            ApplicationRelatedDataViewModel applicationParameters,
            string userId,
            bool isAdmin,
            CancellationToken cToken
        )
        {
            try
            {
                // Eager loading lets the checks below read Directory and each ApplicationDataSet's
                // DataSet without further queries.
                var application = await _db.Applications
                    //Include All related Entity for Validation that the user which try to get this already exiest Application has acess to all inner data
                    .Include(a => a.Directory).Include(a => a.ApplicationDataSources).ThenInclude(ads => ads.DataSource)
                    .ThenInclude(ds => ds.DataSets)
                    .Include(a => a.ApplicationDataSets).ThenInclude(applicationDataSet => applicationDataSet.DataSet)
                    .FirstOrDefaultAsync(a => a.ExternalId == applicationParameters.ApplicationId, cToken);

                // No application with that external id gives NotFound before any permission check
                // runs.
                if (application == null)
                {
                    await _auditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.ApplicationExportFailure,
                        ImportanceLevel.High,
                        "application",
                        resultStatus: "Failed",
                        description: "Application is not found");
                    return OperationResult.NotFound<ApplicationInfoExportViewModel>();
                }

                //validate that the user has access to this directory
                if (!application.Directory.IsAccessibleAsPersonal(userId))
                {
                    await _auditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.ApplicationExportFailure,
                        ImportanceLevel.High,
                        "application",
                        application.Name,
                        application.Id.ToString(),
                        resultStatus: "Failed",
                        description: "AccessDenied");
                    return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();
                }

                // The existence checks on submitted ids run only for admins; for other callers
                // this block is skipped entirely.
                if (isAdmin)
                {
                    //Check Data Source Affected For Logged User
                    bool isDataSourceAccessible = await _db.DataSources.AnyAsync(d => d.Id == applicationParameters.DatasourceId, cToken);

                    // Counting matches against the array length confirms every id exists:
                    // DataSources [3, 7] with both rows present counts 2 and equals length 2,
                    // while [3, 3] counts 1 against length 2 and is rejected, as is any unknown
                    // id. An empty array counts 0 against 0 and passes.
                    bool allDataSourceAccessible = await _db.DataSources.CountAsync(x => (applicationParameters.DataSources).Contains(x.Id), cToken)
                                                   == applicationParameters.DataSources.Length;

                    //Check Datasets Affected for Logged User
                    bool allDataSetAccessible = await _db.DataSets.CountAsync(x => (applicationParameters.DataSets).Contains(x.Id), cToken)
                                                == applicationParameters.DataSets.Length;

                    // All three checks must hold; any one failing produces an error result rather
                    // than AccessDenied.
                    if (!(isDataSourceAccessible && allDataSourceAccessible && allDataSetAccessible))
                    {
                        await _auditService.AddSecurityAuditRecordAsync(
                        SecurityLoggableAction.ApplicationExportFailure,
                        ImportanceLevel.High,
                        "application",
                        application.Name,
                        application.Id.ToString(),
                        resultStatus: "Failed",
                        description: "The data is invalid");
                        return OperationResult.Error(new ArgumentException("The data is invalid"));
                    }
                }



                // Read access is checked on the data sets already linked to the application, not
                // on the ids submitted in the parameters.
                if (application.ApplicationDataSets != null)
                {
                    var dataSetsId = application.ApplicationDataSets.Select(ds => ds.DataSet.Id.ToString());
                    var dataSetsIsAllAccessible = await _resourceService.IsAllResourcesAccessible(userId,
                        ResourceType.DataSet, dataSetsId, ZaldeTecOperations.Read, cToken);
                    if (!dataSetsIsAllAccessible)
                    {
                        await _auditService.AddSecurityAuditRecordAsync(
                            SecurityLoggableAction.ApplicationExportFailure,
                            ImportanceLevel.High,
                            "application",
                            application.Name,
                            application.Id.ToString(),
                            resultStatus: "Failed",
                            description: "AccessDenied");
                        return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();
                    }
                }

                // The save result is returned unchanged, so its success or failure is what the
                // caller sees.
                var applicationUpdateResult = await _applicationService.SaveApplicationRelatedDataAsync(
                    application, applicationParameters);

                return applicationUpdateResult;
            }
            catch (Exception ex)
            {
                // Any exception thrown above, including from the save, is audited with its message
                // and turned into an error result instead of propagating.
                await _auditService.AddSecurityAuditRecordErrorAsync(
                        SecurityLoggableAction.ApplicationExportFailure,
                        "application",
                        description: ex.Message);

                return OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Moves an application to another directory and applies the submitted settings, persisting
        /// the application's changes with a single SaveChangesAsync; a missing directory or failed
        /// permission check returns an empty Application wrapped in NotFound or AccessDenied.
        /// </summary>
        public async Task<IOperationResult<Application>> UpdateApplicationAsync(
            ApplicationViewModel applicationViewModel,
            Guid applicationId,
            string userId,
            ZaldeTecAuthClaims userAuthClaims,
            CancellationToken cancellationToken
        )
        {
            var application = await _applicationService.FindApplicationByIdAsync(applicationId, cancellationToken);
            // DirectoryId from the view model names the target directory, looked up by primary
            // key.
            var directory = await _db.Directories.FindAsync(applicationViewModel.DirectoryId);

            if (directory == null)
                return OperationResult.NotFound<Application>(new Application());

            var hasEditDirectoryPerformAccess = await _resourceService
                .IsResourceAccessible(userId, ResourceType.Directory,
                    directory.ExternalId.ToString(), ZaldeTecOperations.ModifyDirectory, cancellationToken);
            // Denied when the user lacks ModifyDirectory on the target, cannot access the target
            // as personal, or the application's current directory belongs to the user as admin;
            // any one of these is enough.
            if (
                   !hasEditDirectoryPerformAccess
                || !directory.IsAccessibleAsPersonal(userId)
                || application.Directory.IsBelongToAdmin(userId))
            {
                await _auditService.AddAuditRecordAsync(
                                AuditLoggableAction.AccessDeniedError,
                                ImportanceLevel.Normal,
                                "application",
                                description: $"You have not permission to move the requested application" +
                                            $" to directory with external id: {directory.ExternalId}");
                return OperationResult.AccessDenied<Application>(new Application());
            }
            // The move is issued for every request that passes the checks, even when DirectoryId
            // names the current directory.
            await _applicationService.MoveApplicationsInDirectoryAsync(new Application[] { application },
                           applicationViewModel.DirectoryId, cancellationToken);

            var accessPolicyPerformActions = new[] { ZaldeTecOperations.UpdateApplicationAccessPolicy };

            // The policy update task is started here and awaited only after SaveChangesAsync, so
            // its result is merged into the final answer.
            Task<IOperationResult<ApplicationUserAccessPolicyInfoViewModel[]>> updateAccessPolicyTask = null;

            if (applicationViewModel.UserAccessPolicies != null)
                updateAccessPolicyTask = _applicationService.UpdateApplicationAccessPoliciesAsync(
                    application,
                    userId,
                    userAuthClaims,
                    $"Application: {application.Name}",
                    applicationViewModel.UserAccessPolicies,
                    accessPolicyPerformActions,
                    cancellationToken
                );

            #region ScheduledRefresh

            // The schedule is rewritten only when ScheduledRefresh matches the cron pattern,
            // ignoring case; any other value leaves the existing job untouched.
            if (applicationViewModel.ScheduledRefresh.Matches(Cronos.CronExpression.MatchPattern,
                    RegexOptions.IgnoreCase))
            {
                // The old Hangfire job is deleted before the new one is registered, and the
                // returned job id replaces RefreshJobId.
                BackgroundJob.Delete(application.RefreshJobId);

                application.RefreshJobId = ApplicationScheduledRefreshService.AddOrUpdateJob(application,
                    applicationViewModel.ScheduledRefresh, userId, applicationViewModel.ScheduledTimezone);
            }


            #endregion

            #region CaptureInformation

            // A null value keeps the stored capture fields; any non-null value replaces them
            // wholesale.
            if (applicationViewModel.UsageCaptureFields != null)
            {
                application.UsageCaptureFields = applicationViewModel.UsageCaptureFields;
            }

            #endregion

            #region ApprovalWorkflow

            // A value of zero leaves both the workflow and its state unchanged.
            if (applicationViewModel.ApprovalWorkflow > 0)
            {
                application.ApprovalWorkflow = applicationViewModel.ApprovalWorkflow;

                // NoPublish needs no approval, so the state becomes Approved at once; every other
                // workflow type resets the state to Pending.
                if (application.ApprovalWorkflow == ApprovalWorkflowTypeModel.NoPublish)
                {
                    application.ApprovalWorkflowState = StateAprovmentTypeModel.Approved;
                }
                else
                {
                    application.ApprovalWorkflowState = StateAprovmentTypeModel.Pending;
                }
            }

            #endregion

            // Persists the schedule, capture-field and workflow changes made on the tracked
            // application.
            await _db.SaveChangesAsync(cancellationToken);

            // With policies submitted, the application and the policy result are combined;
            // otherwise the application is returned as Ok.
            if (updateAccessPolicyTask != null)
                return CombineResults(application, await updateAccessPolicyTask);
            return OperationResult.Ok(application);
        }
    }
}
