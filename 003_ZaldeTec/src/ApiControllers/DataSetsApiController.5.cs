/*
 * Builds view models for a list of data sets, pairing each set's own access operations with those
 * of its parent. For a subview, the parent is its parent data set; for any other set, it is the
 * set's data source. Access operations are fetched in batches from the resource service for data
 * sets and for data sources, with one extra lookup for each subview that has a parent. ETL status
 * and times come from each set's data transfer job records, and owner names come from the users
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.ApiControllers.ApiModels;
using ZaldeTec.ApiControllers.ApiModels.DataFilter;
using ZaldeTec.Core.DataAccess;
using ZaldeTec.Core.DataAccess.QueryObject;
using ZaldeTec.Core.DataAccess.QueryObject.Interfaces;
using ZaldeTec.Core.Entities;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Security;
using ZaldeTec.Core.Services;
using ZaldeTec.Core.SqlParser.ParserExceptions;
using ZaldeTec.Core.SqlParser.Visitors;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Services.ExportData;
using ZaldeTec.Infrastructure.Services.Pix.SemanticManagerQuery;
using ZaldeTec.Infrastructure.Services.Pix.SemanticManagerQuery.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Infrastructure.Services.Pix;
using ZaldeTec.ViewModels;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Infrastructure.Services;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.ApiControllers;

public sealed partial class DataSetsApiController : ControllerBase
{
    public async Task<List<DataSetViewModel>> GetDataSetsAsync(IResourceService resourceService,
                                                               System.Security.Claims.ClaimsPrincipal user,
                                                               List<Models.DataSet> dataSets,
                                                               CancellationToken cToken)
    {
        var modifiers = await resourceService.GetAccessOperationsResourcesAsync(user, ResourceType.DataSet, dataSets, cToken);
        // Distinct makes sure each shared data source is looked up only once, however many sets
        // use it.
        var dataSourceModifiers = await resourceService.GetAccessOperationsResourcesAsync(user, ResourceType.DataSource, dataSets.Select(x => x.DataSource).Distinct(), cToken);
        var results = new List<DataSetViewModel>();

        // Only data sets that appear as keys in the returned access map produce a view model, so
        // the result can be shorter than the input list.
        foreach (var ds in modifiers.Keys)
        {
            string? parentModifier;
            if (ds.Type == DataSetType.Subview)
            {
                // When a subview has no parent, its own access operations also serve as the parent
                // entry.
                var parent = await _subDatasetsService.GetParentAsync(ds.Id, cToken);
                if (parent != null)
                {
                    var parentM = await resourceService.GetAccessOperationsResourcesAsync(user, ResourceType.DataSet, new[] { parent }, cToken);
                    parentModifier = parentM[parent];
                }
                else
                    parentModifier = modifiers[ds];
            }
            else
            {
                // If the data source has no entry in the map, TryGetValue leaves parentModifier
                // null.
                dataSourceModifiers.TryGetValue(ds.DataSource, out parentModifier);
            }

            var id = ds.Id;
            var name = ds.Name;
            var description = ds.Description ?? String.Empty;
            var dateModified = ds.DateModified;
            var createDate = ds.CreateDate;
            var dataSourceName = ds.DataSource?.Name;
            var dataSourceId = ds.DataSourceId;
            // The status comes from the job with the highest Id, taken as the newest. It is null
            // when the collection is null or empty.
            var etlLoadStatus = ds.DataTransferJobInfos?.Count > 0
                ? (int?)ds.DataTransferJobInfos.MaxBy(dt => dt.Id)!.Status
                : null;
            DateTime? etlLoadedDateTime = null, etlPlanedDateTime = null;
            if (ds.DataTransferJobInfos != null && ds.DataTransferJobInfos.Count > 0)
            {
                // The loaded time is the DateEnd of the newest job whose status is neither
                // Scheduled nor InProgress. For example, if job 1 has another status and job 2 is
                // InProgress, job 1's DateEnd is used.
                if (ds.DataTransferJobInfos.Any(dt => dt.Status != DataTransferJobStatus.Scheduled && dt.Status != DataTransferJobStatus.InProgress))
                {
                    etlLoadedDateTime = ds.DataTransferJobInfos.Where(dt => dt.Status != DataTransferJobStatus.Scheduled && dt.Status != DataTransferJobStatus.InProgress).MaxBy(dt => dt.Id)!.DateEnd;
                }
                if (ds.DataTransferJobInfos.Any(dt => dt.Status == DataTransferJobStatus.Scheduled))
                {
                    // The planned time is set only when the newest job overall is Scheduled. If
                    // job 3 is Scheduled and job 4 is InProgress, the value stays null even though
                    // a scheduled job exists.
                    etlPlanedDateTime = ds.DataTransferJobInfos.MaxBy(x => x.Id)!.Status == DataTransferJobStatus.Scheduled ? ds.DataTransferJobInfos.MaxBy(x => x.Id)!.DateStart : null;
                }
            }

            var etlLoadStatusPrev = GetDataSetTransferPreviousStatus(ds);
            string? etlLoadComment = GetDataSetTransferComment(ds);
            var ownerId = ds.OwnerId;
            // The users service is called only when the set has an owner; otherwise the name stays
            // null.
            var ownerName = ds.OwnerId is not null ? await _usersService.GetUserName(ownerId) : null;


            results.Add(new DataSetViewModel
            {
                Id = id,
                Name = name,
                Description = description,
                DateModified = dateModified,
                CreateDate = createDate,
                DataSourceName = dataSourceName,
                DataSourceId = dataSourceId,
                DataSourceType = ds.DataSource?.DataSourceType.GetEnumDescriptionOrName(),
                DataSourceTypeId = ds.DataSource?.DataSourceType,
                EtlLoadStatus = etlLoadStatus,
                EtlLoadedDateTime = etlLoadedDateTime,
                EtlPlanedDateTime = etlPlanedDateTime,
                EtlLoadStatusPrev = etlLoadStatusPrev,
                EtlLoadComment = etlLoadComment,
                OwnerId = ownerId,
                OwnerName = ownerName,
                AccessModifiers = new()
                {
                    Self = modifiers[ds],
                    Parent = parentModifier!,
                },
                isDirect = ds.IsDirect
            });
        }
        // The list holds one entry per key of the data set access map, in that map's key order.
        return results;
    }
}
