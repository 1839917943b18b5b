/*
 * Publishes an application into a target directory, and moves calendar table data sets from one
 * application to another. PublishApplicationAsync loads the application and checks publish access
 * on both the application and the target directory. It then reloads the application and, inside
 * one transaction, either replaces an earlier copy in that directory or stores it under a name
 * that does not clash. ReplaceApplicationCalendarDataWithViews deletes the destination's calendar
 * tables at once, but only marks the renamed source sets for update and never saves them itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Domain;
using ZaldeTec.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Extensions;
using ZaldeTec.Models.Services.Interfaces;
using ZaldeTec.Models.View;
using ZaldeTec.Models.View.Data;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.RelatedData;

namespace ZaldeTec.Services;

public sealed partial class ApplicationService
{
    public async Task<IOperationResult<Models.Application>> PublishApplicationAsync(string userId, ApplicationPublishViewModel applicationPublishInput)
    {
        Models.Application? publishedApplication = await GetApplicationElementAsync<Models.Application>(f => f.Id == applicationPublishInput.ApplicationId, d => d.Directory);
        if (publishedApplication is null)
        {
            return OperationResult.NotFound<Models.Application>();
        }

        publishedApplication.OwnerId = userId;
        bool ownerResourceAccessible = await _resourceService.IsResourceAccessible(userId, ResourceType.Application, publishedApplication.Id.ToString(),
                                                                                   ZaldeTecOperations.Publish);
        // Both rights are required; the directory check runs only when the application check has
        // passed.
        if (!ownerResourceAccessible || !await _resourceService.IsResourceAccessible(userId, ResourceType.Directory,
                                                                                     applicationPublishInput.DirectoryId.ToString(),
                                                                                     ZaldeTecOperations.Publish))
        {
            return OperationResult.AccessDenied<Models.Application>();
        }

        publishedApplication = await FetchRelatedEntitiesAsync(publishedApplication, applicationPublishInput.ApplicationId); // reget with all the relationships

        // Both paths below run inside this transaction; if anything throws before a commit,
        // disposal ends the transaction without committing.
        await using IDbContextTransaction transaction = await _db.Database.BeginTransactionAsync();

        // Overriding applies only when the application came from an original (a nonzero
        // OriginalId) that already sits in the target directory; otherwise it is published as a
        // renamed copy.
        if (applicationPublishInput.Override && publishedApplication.OriginalId != 0 &&
            await _db.Applications.AnyAsync(a => a.Id == publishedApplication.OriginalId && a.DirectoryId == applicationPublishInput.DirectoryId))
        {
            // The original is saved with the replacement's content before this published copy is
            // removed, each with its own save, and both are committed together.
            Models.Application updatedApplication = await ReplaceApplicationAsync(userId, publishedApplication);
            _db.Update(updatedApplication);
            await _db.SaveChangesAsync();
            _db.Remove(publishedApplication);
            await _db.SaveChangesAsync();
            await transaction.CommitAsync();
            return OperationResult.Success(updatedApplication);
        }

        // Names already used in the target directory let NamingHelper choose a name that does not
        // clash.
        string[] existingNames = await _db.Applications.Where(app => app.DirectoryId == applicationPublishInput.DirectoryId).Select(app => app.Name)
                                          .ToArrayAsync();
        publishedApplication.Name = NamingHelper.GetNameToCopyPreview(publishedApplication.Name, existingNames);
        await UpdateApplicationAsync(publishedApplication, applicationPublishInput.DirectoryId);
        await transaction.CommitAsync();

        // The application is reloaded after the commit so the result reflects the stored state
        // with its Directory loaded.
        Models.Application application = await GetApplicationElementAsync<Models.Application>(f => f.Id == applicationPublishInput.ApplicationId, d => d.Directory);

        IOperationResult<Models.Application> operationResult = OperationResult.Success(application);
        return operationResult;
    }

    public async Task ReplaceApplicationCalendarDataWithViews(int destId, int oldId)
    {
        // ExecuteDeleteAsync deletes directly in the database without the change tracker; for
        // destId 12 it matches table sets whose names contain "12_calendar_".
        await _db.DataSets
                 .Where(x => x.Name.Contains(string.Format("{0}{1}", destId, "_calendar_")) && x.Type == DataSetType.Table).ExecuteDeleteAsync();

        List<DataSet> tableData = await GetApplicationDataAsync<DataSet>(x => x.Name.Contains(string.Format("{0}{1}", oldId, "_calendar_"))
                                                                              && x.Type == DataSetType.Table);

        foreach (DataSet set in tableData)
        {
            // Only the leading digits are replaced, so with destId 12, "7_calendar_events" becomes
            // "12_calendar_events".
            set.Name = Regex.Replace(set.Name, @"^\d+", $"{destId}");
        }

        // This marks the sets as modified; nothing here saves them.
        _db.UpdateRange(tableData);
    }
}
