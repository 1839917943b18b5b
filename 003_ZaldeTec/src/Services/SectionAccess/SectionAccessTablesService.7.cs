/*
 * Removes a section-access table's relationship, fetches the section-access table for an
 * application, gathers a data set with its permitted fields and relationships, and builds a change
 * string for an application's section-access state. The repository-backed methods turn the
 * repository's StatusOperation into an OperationResult, returning early on Exception and, in some
 * places, on NotFound, and otherwise reading Result. GetDataSetFieldsAndRelationships makes four
 * repository calls in sequence and reuses one filter object for two of them. The change-string
 * method queries the database context directly instead of going through a repository.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.DTOs;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces;
using System.Data.Common;
using ZaldeTec.Core.Query.Filters;

namespace ZaldeTec.Services.SectionAccess
{
    public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
    {
        /// <summary>
        /// Deletes only the relationship attached to the table. The table row itself is read but
        /// never deleted.
        /// </summary>
        public async Task<IOperationResult> DeleteByIdAsync(int tableId, CancellationToken cToken)
        {
            var getTableResult = await _sectionAccessTableRepository.GetByIdAsync(tableId, cToken);

            // Any other status, including Success, falls through and the loaded table is used.
            switch (getTableResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error(getTableResult.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound();
            }

            var table = getTableResult.Result;
            // A table with no relationship has nothing to delete, so this returns success before
            // any access check runs.
            if (table.Relationship == null)
            {
                return OperationResult.Success();
            }

            // Access is checked only when a relationship exists. A failed check returns
            // AccessDenied and no delete is attempted.
            if (!await IsApplicationPersonalAsync(table.ApplicationId, null, cToken))
            {
                return OperationResult.AccessDenied();
            }

            var deleteResult = await _relationshipRepository.DeleteByIdAsync(table.Relationship.Id, cToken);

            switch (deleteResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error(deleteResult.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound();
                case StatusOperation.Success:
                    return OperationResult.Success();
            }

            // Reached only when the delete status is not Exception, NotFound or Success.
            return OperationResult.Error(new NotSupportedException($"{nameof(UpdateAsync)} {deleteResult.Status} handling is not implemented"));
        }

        /// <summary>
        /// Looks up section-access tables whose ApplicationId equals the argument and returns one
        /// of them.
        /// </summary>
        public async Task<IOperationResult<SectionAccessTableRepositoryModel>> GetByApplicationIdAsync(int applicationId, CancellationToken cToken)
        {
            var elementsResult = await _sectionAccessTableRepository.GetAllWhereAsync(
                    new SectionAccessTableRepositoryFilter
                    {
                        ApplicationId = new PropertyFilter<int>
                        {
                            Equal = applicationId
                        }
                    }
                    , cToken
                );

            switch (elementsResult.Status)
            {
                case StatusOperation.Success:
                    // Only the first element of the result list is returned. Any further tables
                    // for the same application are ignored.
                    return OperationResult.Success(elementsResult.Result[0]);

                case StatusOperation.Exception:
                    return OperationResult.Error<SectionAccessTableRepositoryModel>(elementsResult.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<SectionAccessTableRepositoryModel>();
            }

            return OperationResult.Error<SectionAccessTableRepositoryModel>(new NotSupportedException());
        }

        public async Task<IOperationResult<DataSetRelatedDataDto>> GetDataSetFieldsAndRelationships(int dataSetId, int applicationId, CancellationToken cToken)
        {
            var getDataSetResult = await _dataSetRepository.GetByIdAsync(dataSetId, cToken);
            switch (getDataSetResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error<DataSetRelatedDataDto>(getDataSetResult.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<DataSetRelatedDataDto>();
            }
            var dataSet = getDataSetResult.Result;


            // Selects the enabled application data sets for this application that are in the same
            // database as the requested data set.
            var dataSetRepoFilter = new ApplicationDataSetRepositoryFilter
            {
                ApplicationId = new PropertyFilter<int>
                {
                    Equal = applicationId
                },
                DataBaseId = new PropertyFilter<int>
                {
                    Equal = dataSet.DataBaseId
                },
                IsEnabled = new PropertyFilter<bool>
                {
                    Equal = true
                }

            };

            var getApplicationDataSetsPermissionsResult = await
                   _applicationDataSetRepository.GetAllWhereAsync(dataSetRepoFilter, cToken);

            // Only Exception stops the method. For any other status, Result is still passed to
            // TransformToDataSetsByCriteria further down.
            switch (getApplicationDataSetsPermissionsResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error<DataSetRelatedDataDto>(getApplicationDataSetsPermissionsResult.Exception);
            }

            // The same filter instance gains an Ids condition and is reused for the field query.
            // That query therefore also carries the application, database and enabled conditions.
            // The permissions query has already run, so this change does not affect its result.
            dataSetRepoFilter.Ids = new IdentifierFilter<int>
            {
                Equal = dataSetId
            };

            var getDataSetFieldsResult = await
                   _dataSetFieldRepository.GetAllWhereAsync(dataSetRepoFilter, cToken);

            switch (getDataSetFieldsResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error<DataSetRelatedDataDto>(getDataSetFieldsResult.Exception);

            }

            // Picks relationships in which the requested data set is on the primary-key side.
            var modelRelationshipRepoFilter = new ModelRelationshipRepositoryFilter
            {
                PrimaryKeyDataSetIds = new IdentifierFilter<int>
                {
                    Equal = dataSetId
                }
            };

            var getRelationshipsFieldResult = await
                  _modelRelationshipRepository.GetAllWhereAsync(modelRelationshipRepoFilter, cToken);

            switch (getRelationshipsFieldResult.Status)
            {
                case StatusOperation.Exception:
                    return OperationResult.Error<DataSetRelatedDataDto>(getRelationshipsFieldResult.Exception);
            }

            var relationships = FilterRelationshipsByInhnentance(getRelationshipsFieldResult.Result, dataSetId);
            var fields = TransformToDataSetsByCriteria(getApplicationDataSetsPermissionsResult.Result, getDataSetFieldsResult.Result);

            return OperationResult.Success(new DataSetRelatedDataDto
            {
                DataSet = dataSet,
                DataSetFields = fields,
                ModelRelationships = relationships
            });
        }

        /// <summary>
        /// Builds a colon-joined string from one section-access row of the application. The row
        /// comes from FirstOrDefaultAsync with no ordering. The string changes when that row's id,
        /// timestamp or relationship fields change.
        /// </summary>
        public async Task<string> GetSectionAccessCurrentStatsLastModificationAsync(int applicationId, CancellationToken cToken)
        {
            // AsNoTracking keeps this read out of the change tracker. The nullable projections
            // yield null for a table without a relationship instead of reading a missing
            // navigation.
            var lastModif = await _db.SectionAccessTables.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .Select(x => new
                {
                    x.Id,
                    x.CreateDate,
                    x.DateModified,
                    RelatedFieldId = x.Relationship != null ? x.Relationship.RelatedFieldId : (int?)null,
                    ReductionFieldId = x.Relationship != null ? x.Relationship.ReductionFieldId : (int?)null,
                    ReductionFieldPosition = x.Relationship != null ? (int?)x.Relationship.ReductionFieldPosition : null
                })
                .FirstOrDefaultAsync(cToken);

            // DateModified is used when set, otherwise CreateDate. For example, id 5 with
            // RelatedFieldId 12 and no reduction values gives "5:<ticks>:12::", because a null
            // int? interpolates as an empty string.
            return lastModif == null
                ? "none"
                : $"{lastModif.Id}:{(lastModif.DateModified ?? lastModif.CreateDate).Ticks}:{lastModif.RelatedFieldId}:" +
                $"{lastModif.ReductionFieldId}:{lastModif.ReductionFieldPosition}";
        }
    }
}
