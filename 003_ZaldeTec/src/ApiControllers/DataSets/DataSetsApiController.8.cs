/*
 * Returns the data sets that a given data set can be joined with. The endpoint loads the source
 * data set with its data source, answers 404 if it is absent and 403 if the caller lacks read
 * access. It then builds a query over the other data sets and narrows it by how the source data
 * set is stored. It drops candidates already tied to it by a join or union transformation and
 * keeps only those the caller may read. The result is sent newest first with each set's fields.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.DataSets;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.UserAuth;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.ApiControllers.DataSets;

public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    /// <summary>
    /// Gets Joinable Data Sets
    /// </summary>
    [HttpGet("dataSets-joinable/{dataSetId:int}")]
    [ProducesResponseType(typeof(ListJoinableDataSetResponse), 200)]
    [ProducesResponseType(typeof(ApiResponse), 404)]
    [ProducesResponseType(typeof(ApiResponse), 500)]
    [Authorize(AuthenticationSchemes = AppSettings.CookieSchemeName + "," + AppSettings.ApiKeySchemeName)]
    public async Task<IActionResult> GetJoinableDataSets(
        int dataSetId,
        CancellationToken cToken
    )
    {
        // The data source is included because the branches below test its category and access
        // type.
        var dataSet = await Db.DataSets
            .AsNoTracking()
            .Include(i => i.DataSource)
            .FirstOrDefaultAsync(f => f.Id == dataSetId, cToken);

        if (dataSet == null)
            return ResponseHelper.ErrorResponse(LocalizerShared["DataSetIsNotFound"].ToString(), 404);

        var accessDataSet = await AccessCheckerFacade.CheckAsync<DataSet, int>(dataSetId, AllowOperationType.Read, cToken);

        if (!accessDataSet)
            return ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"].ToString(), 403);

        // The source data set is excluded so it is never offered as a join partner for itself.
        IQueryable<DataSet> query = Db.DataSets.AsNoTracking()
            .Where(w => w.Id != dataSet.Id);

        if (dataSet.IsDirect && dataSet.DataSource.Category != DataSourceCategory.File)
        {
            // A direct data set on a non-file source can only pair with other direct data sets on
            // that same data source.
            query = query.Where(w => w.DataSourceId == dataSet.DataSourceId && w.IsDirect);
        }
        else if (dataSet.IsDirect && dataSet.DataSource.Category == DataSourceCategory.File &&
                 dataSet.DataSource.AccessDataType == AccessDataType.SQLite)
        {
            // A direct SQLite file data set can pair with any data set whose source is in the file
            // category.
            query = query.Where(w => w.DataSource.Category == DataSourceCategory.File);
        }
        else if (dataSet.IsDirect && dataSet.DataSource.Category == DataSourceCategory.File &&
                 dataSet.DataSource.AccessDataType == AccessDataType.DSV)
        {
            // A direct DSV data set accepts file-category data sets. It also accepts non-direct
            // ones that have a finished transfer job whose EtlTableId equals the candidate's id.
            query = query.Where(dset => dset.DataSource.Category == DataSourceCategory.File ||
                                        !dset.IsDirect &&
                                        Db.DataTransferJobInfos.Any(jobInfo =>
                                            jobInfo.EtlTableId == dset.Id &&
                                            jobInfo.Status == DataTransferJobStatus.Finished));
        }
        else
        {
            // Since && binds tighter than ||, this reads as (DSV file source) or (non-direct with
            // a finished transfer job). Both non-direct data sets and direct file sets of other
            // access types take this branch.
            query = query.Where(dset => dset.DataSource.Category == DataSourceCategory.File &&
                                        dset.DataSource.AccessDataType == AccessDataType.DSV ||
                                        !dset.IsDirect &&
                                        Db.DataTransferJobInfos.Any(jobInfo =>
                                            jobInfo.EtlTableId == dset.Id &&
                                            jobInfo.Status == DataTransferJobStatus.Finished));
        }

        // TransformType is compared as text, so the enum names are turned into strings before the
        // query is built.
        var joinTransformationType = DataSetTransformationType.join.ToString();
        var unionTransformationType = DataSetTransformationType.union.ToString();

        // A candidate is dropped if it has a join or union transformation that is untyped or
        // targets this data set.
        var existTrasformations = await query
            .Where(dset => !Db.DataSetTransformations.Any(transformation =>
                transformation.EtlTableId == dset.Id
                && (transformation.TransformType == joinTransformationType
                    || transformation.TransformType == unionTransformationType)
                && (transformation.TransformationTyped == null
                    || transformation.TransformationTyped.TargetDataSetId == dataSetId)))
            .Select(dset => dset.Id)
            .ToListAsync(cToken);

        // The remaining ids are filtered again by read access, and this call returns a query that
        // is projected below.
        var disableDataSetsBuilder = await AccessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(existTrasformations,
            AllowOperationType.Read, cToken);

        var joinableDataSets = await disableDataSetsBuilder.AsNoTracking().OrderByDescending(o => o.CreateDate)
            .Select(dataSetSelect => new JoinableDataSets
            {
                Id = dataSetSelect.Id,
                Name = dataSetSelect.Name,
                IsDirect = dataSetSelect.IsDirect,
                Fields = dataSetSelect.Fields.Select(field => new ZaldeTec.SerializationTypes.DataSets.Fields
                {
                    Id = field.Id,
                    ColumnAlias = field.ColumnAlias,
                    ColumnName = field.ColumnName,
                }),
            }).ToListAsync(cToken);

        return Ok(joinableDataSets);
    }
}
