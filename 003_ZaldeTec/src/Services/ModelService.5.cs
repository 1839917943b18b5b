/*
 * Computes a compatibility index for one model relationship: the intersection count of its left
 * and right dataset fields as a percentage of a denominator chosen by the relationship type. The
 * application is resolved by external id, and its relationship storage decides whether the raw or
 * the shadow relationship table is read. Access is checked, then both fields are loaded with their
 * datasets and data sources. Base queries and the warehouse handler of the left dataset then run
 * an intersect query and one or two count queries. Failures come back as operation results, except
 * TokenMissingException, which propagates.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AutoMapper;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.ViewModels.Model;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.AppModels;
using Microsoft.Extensions.Localization;
using ZaldeTec.QueryBuilders;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.FilterModel;

namespace ZaldeTec.Services
{
    public sealed partial class ModelService
    {
        /// <summary>
        /// The result is a percentage. The relationship is looked up by its integer id within the
        /// table chosen for the application identified by the Guid.
        /// </summary>
        public async Task<IOperationResult<CompatibilityIndexViewModel>> CalculateCompatibilityIndexAsync(
            Guid applicationId, int relationshipId, CancellationToken cToken = default)
        {
            // SingleOrDefaultAsync throws if more than one application shares the external id, and
            // this happens before the try block.
            Application application = await _db.Applications
                .SingleOrDefaultAsync(a => a.ExternalId == applicationId);
            
            if (application == null)
            {
                return OperationResult.NotFound<CompatibilityIndexViewModel>(
                    exception: new ApplicationNotFoundException(
                        _localizer["ApplicationIsNotFound"].ToString(), applicationId));
            }

            var relationshipTypeResult = await _definableRelationshipTypeInModel
                .DetermineRelationshipTypeUsedInModelAsync(application.Id, cToken);
            
            // Any non-success status, whatever its kind, is returned as an Error carrying the same
            // exception.
            if (relationshipTypeResult.Status != StatusOperation.Success)
                return OperationResult.Error<CompatibilityIndexViewModel>(relationshipTypeResult.Exception);
            
            RelationshipTypeUsedInModel relationshipTypeUsedInModel = relationshipTypeResult.Result;
            // Only raw relationships override this default, so a shadow relationship is always
            // scored with the one-to-one denominator.
            ModelRelationshipType modelRelationshipType = ModelRelationshipType.OneToOne;
            
            ModelRelationshipBase modelRelationship;
            if (relationshipTypeUsedInModel == RelationshipTypeUsedInModel.Base)
            {
                ModelRelationshipRaw modelRelationshipSelect = await _db.ModelRelationshipsRaw.AsNoTracking()
                    .Include(mr => mr.Application)
                    .ThenInclude(a => a.Directory)
                    .FirstOrDefaultAsync(mr => mr.Id == relationshipId, cToken);
                modelRelationship = modelRelationshipSelect;
                if (modelRelationshipSelect != null)
                    modelRelationshipType = modelRelationshipSelect.ModelRelationshipType;
            }
            else
            {
                ModelRelationshipShadow modelRelationshipSelect = await _db.ModelRelationshipsShadow.AsNoTracking()
                    .Include(mr => mr.Application)
                    .ThenInclude(a => a.Directory)
                    .FirstOrDefaultAsync(mr => mr.Id == relationshipId, cToken);
                modelRelationship = modelRelationshipSelect;
            }

            if (modelRelationship == null)
            {
                return OperationResult.NotFound<CompatibilityIndexViewModel>(
                    exception: new ModelRelationshipNotFoundException(
                        _modelsLocalizer["ModelRelationshipIsNotFound"].ToString(), relationshipId));
            }

            // Access is granted if either the Application check or the ModelApplication check
            // allows full operations on the relationship's application id.
            if (!await _accessCheckerFacade
                    .CheckAsync<Application, int>(modelRelationship.ApplicationId, AllowOperationType.Full) &&
                    !await _accessCheckerFacade
                    .CheckAsync<ModelApplication, int>(modelRelationship.ApplicationId, AllowOperationType.Full))
            {
                return OperationResult.AccessDenied<CompatibilityIndexViewModel>(exception: new AccessDeniedException(_localizer["AccessDenied"].ToString()));
            }
            
            try
            {
                // FirstAsync throws when the field is absent, and the catch below turns that into
                // an Error result.
                DataSetField leftField = await _db.DataSetFields
                    .Include(dataSetField => dataSetField.DataSet)
                    .ThenInclude(ds => ds.Parameters)
                    .Include(dataSetField => dataSetField.DataSet)
                    .ThenInclude(ds => ds.Fields)
                    .FirstAsync(f => f.Id == modelRelationship.LeftFieldId, cToken);
                
                DataSource leftDataSource = await _db.DataSources.AsNoTracking()
                    .Include(s => s.Parameters)
                    .FirstAsync(s => s.Id == leftField.DataSet.DataSourceId, cToken);

                DataSetField rightField = await _db.DataSetFields
                    .Include(dataSetField => dataSetField.DataSet)
                    .ThenInclude(ds => ds.Parameters)
                    .Include(dataSetField => dataSetField.DataSet)
                    .ThenInclude(ds => ds.Fields)
                    .FirstAsync(f => f.Id == modelRelationship.RightFieldId, cToken);
                
                DataSource rightDataSource = await _db.DataSources.AsNoTracking()
                    .Include(s => s.Parameters)
                    .FirstAsync(s => s.Id == rightField.DataSet.DataSourceId, cToken);

                ((EtlTable)leftField.DataSet).DataSource = leftDataSource;
                ((EtlTable)rightField.DataSet).DataSource = rightDataSource;
                
                // Each base query is built from its own dataset, so left and right may come from
                // different sources.
                string leftBaseQuery = await GetBaseQueryAsync(leftField.DataSet, cToken);
                string rightBaseQuery = await GetBaseQueryAsync(rightField.DataSet, cToken);

                // The handler chosen for the left dataset builds and runs every query here,
                // including those against the right data source.
                IDataSourceSelector dataHandlers = _dataHandlersService.GetDataWarehouseHandler(leftField.DataSet);
                QueryBuilder qb = dataHandlers.ConstructIntersectQuery(
                    leftField, rightField, leftBaseQuery, rightBaseQuery);
                
                // Only the first cell of the first row is read. An empty result or a non-numeric
                // value throws and is reported as an Error.
                long intersectionCount = long.Parse((await dataHandlers.GetDataSourceQueryResult(
                    leftDataSource, leftField.DataSet.IsDirect, qb, queryLimit: 1, cToken: cToken)).QueryData.QueryResult[0][0]);

                long denomerator = 0;
                if (modelRelationshipType == ModelRelationshipType.OneToOne)
                {
                    qb = dataHandlers.ConstructCountDistinctQuery(leftField, leftBaseQuery);
                    var count1 = long.Parse((await dataHandlers.GetDataSourceQueryResult(
                        leftDataSource, leftField.DataSet.IsDirect, qb, queryLimit: 1, cToken: cToken)).QueryData.QueryResult[0][0]);
                        
                    qb = dataHandlers.ConstructCountDistinctQuery(rightField, rightBaseQuery);
                    var count2 = long.Parse((await dataHandlers.GetDataSourceQueryResult(
                        rightDataSource, rightField.DataSet.IsDirect, qb, queryLimit: 1, cToken: cToken)).QueryData.QueryResult[0][0]);

                    // The larger distinct count is the denominator. For example, 200 left and 150
                    // right values with 120 shared give 120 / 200 * 100 = 60.
                    denomerator = Math.Max(count1, count2);
                }
                else
                {
                    DataSetField detailField = null;
                    string baseQuery = null;
                    DataSource dataSource;
                    DataSet dataSet;
                    
                    // OneToMany counts the right field. Every other non-one-to-one type counts the
                    // left field.
                    if (modelRelationshipType == ModelRelationshipType.OneToMany)
                    {
                        detailField = rightField;
                        baseQuery = rightBaseQuery;
                        dataSource = rightDataSource;
                        dataSet = rightField.DataSet;
                    }
                    else
                    {
                        detailField = leftField;
                        baseQuery = leftBaseQuery;
                        dataSource = leftDataSource;
                        dataSet = leftField.DataSet;
                    }
                    
                    qb = dataHandlers.ConstructCountDistinctQuery(detailField, baseQuery);
                    // This count is parsed as int, so a value above int.MaxValue throws
                    // OverflowException and becomes an Error result.
                    denomerator = int.Parse((await dataHandlers.GetDataSourceQueryResult(
                        dataSource, dataSet.IsDirect, qb, queryLimit: 1, cToken: cToken)).QueryData.QueryResult[0][0]);
                }

                // A zero denominator would make the double division yield NaN or Infinity. Using 1
                // instead makes the index equal to intersectionCount * 100, which is 0 when
                // nothing matches.
                if (denomerator == 0)
                {
                    denomerator = 1;
                }
                
                // The cast to double keeps the fraction: 120 / 200 gives 0.6, then 60.0, where
                // integer division would give 0.
                return OperationResult.Success(
                    new CompatibilityIndexViewModel(((double)intersectionCount / denomerator) * 100));
            } 
            catch (TokenMissingException)
            {
                // Rethrown so the caller sees the missing-token condition itself rather than a
                // generic Error result.
                throw;
            }
            catch(Exception e)
            {
                // Every other exception, including cancellation, missing rows and parse failures,
                // is wrapped as an Error result.
                return OperationResult.Error<CompatibilityIndexViewModel>(e);
            }
        }
    }
}
