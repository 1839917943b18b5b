/*
 * Copies or moves applications between directories inside a single all-or-nothing transaction. It
 * also provides helpers that point copied data at its copy: calendar data sets get a new numeric
 * name prefix, and a dashboard's bookmark actions are retargeted to copied objects while its
 * navigation actions are removed. DuplicateApplicationsAsync checks all its inputs before opening
 * the transaction. It then either moves each application, when there is one destination, or copies
 * each application into every destination and deletes the original. The two private helpers only
 * stage changes on the shared _db context and leave saving to their callers.
 */
using DocumentFormat.OpenXml.Office.Word;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration.UserSecrets;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto;
using ZaldeTec.ApplicationServices.Databases;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Audit.Interfaces;
using ZaldeTec.Audit.Models;
using ZaldeTec.Audit.ViewModels;
using ZaldeTec.Controllers.ViewModels.DataSource;
using ZaldeTec.Core;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Data;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataSources;
using ZaldeTec.DataSources.Models;
using ZaldeTec.ExternalAccess;
using ZaldeTec.ExternalAccess.Models;
using ZaldeTec.Models;
using ZaldeTec.Models.BlobStorage;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Enums;
using ZaldeTec.Models.ETL.HelperModels;
using ZaldeTec.Models.ETL.JsonModels.Source;
using ZaldeTec.Models.Formula;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.ApplicationLimits;
using ZaldeTec.ViewModels.DataConfigs;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Dashboard;
using MarkdownSharp;
using Npgsql;
using ZaldeTec.ViewModels.Login;
using ZaldeTec.ViewModels.Report;
using ZaldeTec.ViewModels.User;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using Elasticsearch.Net;
using System.DirectoryServices.ActiveDirectory;
using ZaldeTec.DataSources.Constants;
using OfficeOpenXml;
using ZaldeTec.Core.Constants;
using ZaldeTec.ViewModels.Tags;
using ZaldeTec.Controllers.Apps.V2.Models;
using System.Text.Json;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Calendar;
using ZaldeTec.Services.Common;
using ZaldeTec.Controllers.AppsV2.ViewModels;
using MoreLinq;
using ZaldeTec.Controllers.Apps.V2.ViewModels;
using ZaldeTec.Services.EtlServices.Models.Databases;
using ZaldeTec.Core.Infrastructure.Services;
using ZaldeTec.Core.Services;
using StackExchange.Redis;
using Microsoft.OpenApi.Extensions;
using Microsoft.AspNetCore.Hosting;
using Claim = System.Security.Claims.Claim;
using ClaimTypes = System.Security.Claims.ClaimTypes;
using Microsoft.AspNetCore.SignalR;
using ZaldeTec.ViewModels.Home;
using ZaldeTec.Services.PrescriptionServices.Models.Databases;
using ZiggyCreatures.Caching.Fusion;
using ZaldeTec.Core.Operations.FileSystem;
using ZaldeTec.ViewModels.Errors;
using ZaldeTec.Audit.Configurations;
using ZaldeTec.Core.Options;
using ZaldeTec.Core.Models;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Options;
using ZaldeTec.Clickhouse.ClickhouseServices.Models.Databases;
using ZaldeTec.MessagingService;
using Microsoft.AspNetCore.Builder;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationService : IApplicationService
    {
        /// <summary>
        /// All argument, existence and personal-directory checks run before the transaction opens,
        /// so a rejected request returns an error, not-found or access-denied result with no data
        /// touched.
        /// </summary>
        public async Task<IOperationResult<List<Application>>> DuplicateApplicationsAsync(
            List<Guid> appIds,
            List<int> destinationDirectoryIds,
            bool overrideApplication,
            string userId,
            bool needPublish,
            CancellationToken cToken)
        {
            // Check the application IDs
            if (appIds is null)
                return OperationResult.Error<List<Application>>(new ArgumentException("requestedAppIds is null", nameof(appIds)));

            // Check the directory IDs
            if (destinationDirectoryIds is null)
                return OperationResult.Error<List<Application>>(new ArgumentException("directoryIds is null", nameof(destinationDirectoryIds)));

            // Validate any existing application IDs
            var nonExistentAppIds = await GetNonExistentAppIdsAsync(appIds.ToArray());
            // The message lists every missing id at once, joined with commas, so the caller sees
            // them all in a single response.
            if (0 < nonExistentAppIds.Length)
                return OperationResult.NotFound<List<Application>>(new ArgumentException($"This requested app ids were not found: {string.Join(", ", nonExistentAppIds)}", nameof(appIds)), null);

            // Validate any existing directory IDs
            var nonExistentDirectoryIds = await GetNonExistentDirectoryIdsAsync(destinationDirectoryIds.ToArray());
            if (0 < nonExistentDirectoryIds.Length)
                return OperationResult.NotFound<List<Application>>(new ArgumentException($"This requested directory ids were not found: {string.Join(", ", nonExistentDirectoryIds)}", nameof(destinationDirectoryIds)), null);

            // Copying and moving applications into personal directories is prohibited
            var personalDirIds = await GetPersonalDirectoryIdsAsync(destinationDirectoryIds.ToArray());
            // Only destination directories are checked for being personal; the directories the
            // applications currently live in are not.
            if (0 < personalDirIds.Length)
                return OperationResult.AccessDenied<List<Application>>(new ArgumentException($"This requested directory ids were personal: {string.Join(", ", personalDirIds)}", nameof(destinationDirectoryIds)), null);

            // Collects the Result of each move operation in the order the moves run.
            var result = new List<Application>();
            // All-or-nothing
            await using IDbContextTransaction tr = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

            // Move only
            if (1 == destinationDirectoryIds.Count)
            {
                // Applications are matched on ExternalId, but MoveApplicationAsync is given the
                // internal Id of the loaded row; for example, 2 application ids and 1 directory
                // produce 2 moved entries.
                foreach (var selectedApp in await _db.Applications.Include(a => a.Directory)
                    .Where(a => appIds.Contains(a.ExternalId)).ToListAsync())
                {
                    var op = await MoveApplicationAsync(selectedApp.Id, destinationDirectoryIds[0], overrideApplication, needPublish);
                    result.Add(op.Result);
                }
                // Commits through CommitIfNotNullAsync; a return before this point lets the await
                // using dispose the transaction uncommitted.
                await tr.CommitIfNotNullAsync(cToken);
                return OperationResult.Success<List<Application>>(result);
            }

            // Copying in different directories; what is allowed - n-to-n
            foreach (var requestedAppId in appIds)
            {
                // Every pair of application and destination gets its own copy; for example, 2
                // applications and 3 directories give 6 copies and 6 result entries.
                foreach (var destinationDirectoryId in destinationDirectoryIds)
                {
                    // The copy is made for userId, and the copy's Result.Id is then moved into the
                    // current destination.
                    var duplicatedOp = await DuplicateApplicationAsync(new DuplicatingApplicationViewModel()
                    {
                        Id = requestedAppId,
                        UserId = userId
                    }, userId, true, default);
                    var moveOp = await MoveApplicationAsync(duplicatedOp.Result.Id, destinationDirectoryId, overrideApplication, needPublish);
                    result.Add(moveOp.Result);
                }
                // The original is deleted only after its copies have been made for all
                // destinations, so copying here ends up relocating the source.
                await DeleteApplicationAsync(requestedAppId, default);
            }
            await tr.CommitIfNotNullAsync(cToken);
            return OperationResult.Success<List<Application>>(result);
        }

        /// <summary>
        /// Gives calendar data sets of the old id the destination id's prefix, after first removing
        /// any calendar data sets the destination already has.
        /// </summary>
        private async Task UpdateTruncatedDataSetNameById(int destId, int oldId, CancellationToken cToken)
        {
            // Clear old
            await _db.DataSets.Where(x => x.Name.Contains(string.Format("{0}{1}", destId, "_calendar_")) && x.Type == (int)DataSetTypes.Dataset).ExecuteDeleteAsync();

            // Update old
            List<DataSet> datasets = await GetApplicationDataAsync<DataSet>(x => x.Name.Contains(string.Format("{0}{1}", oldId, "_calendar_")) && x.Type == (int)DataSetTypes.Dataset);
            foreach (var ds in datasets)
            {
                // Only the leading run of digits is replaced; with destId 42, a name
                // "7_calendar_x" becomes "42_calendar_x".
                ds.Name = Regex.Replace(ds.Name, @"^\d+", $"{destId}");
            }
            // Nothing is saved here; the renamed rows are written when the caller saves the
            // context.
            _db.UpdateRange(datasets);
        }


        /// <summary>
        /// Retargets the bookmark actions of the original dashboard to the copies given in the
        /// maps, which are keyed by original ids.
        /// </summary>
        private async Task ReassignBookmarkItemsToDashboardCopy(
            int origDashboardId,
            Dictionary<int, FilterBookmark> origIdToNewBookmarkMap,
            Dictionary<int, DashboardItemButtonViewSettings> origIdToNewButtonSettingsMap,
            Dictionary<int, DashboardItemImageViewSettings> origIdToNewImageSettingsMap,
            Dictionary<int, Dashboard> origIdToNewDashboardMap,
            CancellationToken cToken)
        {
            // Only actions whose DashboardId is the original dashboard are loaded, so each one is
            // looked up in origIdToNewDashboardMap below.
            List<DashboardItemBookmarkAction> bookmarkActions = await GetApplicationDataAsync<DashboardItemBookmarkAction>(x => x.DashboardId == origDashboardId);
            // Each item only changes its own fields and only reads the maps, which lets the items
            // be processed in parallel.
            bookmarkActions.AsParallel().ForAll(x =>
            {
                // The dashboard and bookmark lookups use the indexer, so an id missing from either
                // map throws KeyNotFoundException.
                x.DashboardId = origIdToNewDashboardMap[x.DashboardId].Id;
                x.TargetBookmarkId = origIdToNewBookmarkMap[x.TargetBookmarkId].Id;
                // A button or image setting keeps a link only if the map has a copy for it;
                // otherwise the link is cleared to null.
                x.DashboardItemButtonViewSettingsId = origIdToNewButtonSettingsMap.ContainsKey(x.DashboardItemButtonViewSettingsId) ?
                origIdToNewButtonSettingsMap[x.DashboardItemButtonViewSettingsId].Id : null;
                x.DashboardItemImageViewSettingsId = origIdToNewImageSettingsMap.ContainsKey(x.DashboardItemImageViewSettingsId) ?
                origIdToNewImageSettingsMap[x.DashboardItemImageViewSettingsId].Id : null;
                // The link to a navigation action is dropped because the original dashboard's
                // navigation actions are deleted below.
                x.NavigationActionId = null;
            });

            List<NavigationAction> navigationActions = await GetApplicationDataAsync<NavigationAction>(x => x.DashboardId == origDashboardId);
            foreach (var navigationAction in navigationActions)
            {
                // The linked border is cleared before each action is removed through the service.
                await _navigationActionService.SetLinkedBorderAsync(navigationAction, null, cToken);
                await _navigationActionService.RemoveAsync(navigationAction);
            }

            // The actions are also marked for removal on _db, in addition to the service calls
            // above.
            _db.RemoveRange(navigationActions);
            // The retargeted actions are handed to AddRangeAsync; as with the removals, saving is
            // left to the caller.
            await _db.AddRangeAsync(bookmarkActions);
        }
    }
}
