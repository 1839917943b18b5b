/*
 * Reads and copies section access tables and decides what the current user may see from them.
 * Per-user access rows come from the data warehouse: the user's name, email and group names, plus
 * the table's reduction field column alias, go into a query model that the query builder turns
 * into SQL for the section access schema. A user context carries a SHA-256 signature of that
 * identity. The signature and a version token taken from the table's last change make up the
 * snapshot cache key. Duplicate and replace build a target table from a source one through the
 * repository, then copy or replace its fields.
 */
using System.Text;
using System.Data;
using AutoMapper;
using ZaldeTec.Exceptions.Concrete;
using Microsoft.AspNetCore.Identity;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.DTOs;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.DataConnectionHandlers.Interfaces;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.Database;
using ZaldeTec.QueryBuilders.Interfaces;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.SerializationTypes;
using ZaldeTec.DTOs.AccessTableDTOs;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Services.Access;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ApplicationEntity = ZaldeTec.Database.Entities.Application;

namespace ZaldeTec.Services.SectionAccess
{
    public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator,
                                                             ISectionAccessTablesService
    {
        /// <summary>
        /// Passes straight through to the repository, so a missing table and a failure come back
        /// exactly as the repository reports them.
        /// </summary>
        public Task<IOperationResult<SectionAccessTableRepositoryModel>> GetAsync(
            int applicationId,
            CancellationToken cToken = default)
        {
            return _sectionAccessTableRepository.GetAsync(applicationId, cToken);
        }

        /// <summary>
        /// The value passed as applicationId is matched against SectionAccessTableId of the
        /// relationship, and that same value goes into the query model as the table id.
        /// </summary>
        private async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(
            int applicationId,
            SectionAccessUserContext userContext,
            CancellationToken cToken = default)
        {
            // Stays null when the table has no relationship or the relationship has no reduction
            // field. The query model then gets a null column alias.
            SectionAccessTableField? reductionField;

            try
            {
                // SingleOrDefaultAsync throws when more than one relationship matches. The catch
                // below turns that, like any database error, into an error result and not an
                // exception.
                var relationship = await _db.SectionAccessTableRelationships
                                            .Include(x => x.ReductionField)
                                            .SingleOrDefaultAsync(x => x.SectionAccessTableId == applicationId, cToken);

                reductionField = relationship?.ReductionField;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }

            // The connection handler is created only after the reduction field lookup succeeds, so
            // a failed lookup opens no warehouse connection.
            var connectionHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();

            var queryModel = new BuildAccessQueryDto(userContext.UserName,
                reductionField?.ColumnAlias,
                applicationId,
                _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName,
                userContext.UserEmail,
                userContext.UserGroupsNames);

            // The query is built from the whole user context. Name, email and every group name can
            // all affect which access rows match.
            var query = _queryBuilder.Build(queryModel);

            try
            {
                var result = await connectionHandler.GetDataWarehouseQueryResultAsync(query, null, cToken);

                return result;
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }
        }

        /// <summary>
        /// Same steps as the overload above, but the table id comes from the DTO's Id and not from
        /// a bare integer.
        /// </summary>
        private async Task<OperationResult<QueryResult>> GetAccessTableDataAsync(
            SectionAccessTableDTO sectionTable,
            SectionAccessUserContext userContext,
            CancellationToken cToken = default)
        {
            SectionAccessTableField? reductionField;

            try
            {
                var relationship = await _db.SectionAccessTableRelationships
                                            .Include(x => x.ReductionField)
                                            .SingleOrDefaultAsync(x => x.SectionAccessTableId == sectionTable.Id, cToken);

                reductionField = relationship?.ReductionField;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }

            var connectionHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();

            var queryModel = new BuildAccessQueryDto(userContext.UserName,
                reductionField?.ColumnAlias,
                sectionTable.Id,
                _databaseSettings.DataWarehouse.SectionAccessTablesSchemaName,
                userContext.UserEmail,
                userContext.UserGroupsNames);

            var query = _queryBuilder.Build(queryModel);

            try
            {
                var result = await connectionHandler.GetDataWarehouseQueryResultAsync(query, null, cToken);

                return result;
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception e)
            {
                return OperationResult.Error<QueryResult>(e);
            }
        }

        private async Task<SectionAccessUserContext> GetSectionAccessUserContextAsync(
            string userId,
            CancellationToken cToken)
        {
            // The cached user info is used, so recent changes to the user's groups may not show
            // until that cache is refreshed.
            var userInfo = await _usersService.GetCachedUserInfoAsync(userId);

            // An unknown user is an exception here, not an error result, so callers must be ready
            // for it to propagate.
            if (userInfo?.User is null)
            {
                throw new InvalidOperationException(
                    $"Cannot build section access user context for user '{userId}'.");
            }

            var userName = userInfo.User.UserName;
            var userEmail = userInfo.User.Email;
            // Null or empty group names are dropped, duplicates removed and the rest sorted. The
            // signature then does not depend on group order. For example, groups "b", "a", "a" and
            // "" reduce to the list a, b.
            var userGroupsNames = userInfo.User.UserGroups
                                         .Select(group => group.Name)
                                         .Where(groupName => !string.IsNullOrEmpty(groupName))
                                         .Distinct()
                                         .Order()
                                         .ToList();

            // Null name and email become empty strings, and the parts are joined with '|' and ';'.
            // For example, name "u", no email and groups a, b give "u||a;b".
            var hashSource = $"{userName ?? string.Empty}|{userEmail ?? string.Empty}|{string.Join(';', userGroupsNames)}";
            // Any change in name, email or group membership gives a different hash and so a
            // different snapshot cache key.
            var signatureHash = ComputeSha256Hash(hashSource);

            // The name is stored as an empty string when null. The email keeps its null, which the
            // query model receives as is.
            return new SectionAccessUserContext(userName ?? string.Empty,
                userEmail,
                userGroupsNames,
                signatureHash);
        }

        private async Task<string> GetSectionAccessTableVersionTokenAsync(int applicationId, CancellationToken cToken)
        {
            // The cast to a nullable DateTime makes a missing table give null, not
            // DateTime.MinValue. A missing table is then reported as "none" rather than as a tick
            // count of zero.
            var lastUpdateUtc = await _db.SectionAccessTables.AsNoTracking()
                                         .Where(x => x.ApplicationId == applicationId)
                                         .Select(x => (DateTime?)(x.DateModified ?? x.CreateDate))
                                         .FirstOrDefaultAsync(cToken);

            // Gives "none" when the application has no section access table. Otherwise the last
            // modification (the creation while never modified) gives the ticks, so an update
            // changes the cache key.
            return lastUpdateUtc?.Ticks.ToString() ?? "none";
        }

        /// <summary>
        /// Each part is colon-separated in a fixed order: prefix, application, user id, signature,
        /// table version. A change to the user's identity or to the table's modification time
        /// therefore points to a new entry instead of a stale one.
        /// </summary>
        private static string BuildSectionAccessSnapshotCacheKey(int applicationId,
            string userId,
            string userSignatureHash,
            string tableVersionToken)
        {
            return
                $"{SECTION_ACCESS_SNAPSHOT_CACHE_KEY_PREFIX}:{applicationId}:{userId}:{userSignatureHash}:{tableVersionToken}";
        }

        private static string ComputeSha256Hash(string value)
        {
            // Hashes the UTF-8 bytes of the input. Convert.ToHexString gives 64 uppercase hex
            // characters for the 32-byte SHA-256 digest.
            var hashBytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value));
            return Convert.ToHexString(hashBytes);
        }

        /// <summary>
        /// Tolerates short rows: for a row of length 3, index 3 or more gives an empty string
        /// instead of an IndexOutOfRangeException.
        /// </summary>
        private static string GetAccessRowValue(string[] row, int index)
        {
            if (row.Length <= index)
                return string.Empty;

            return row[index];
        }

        public async Task<IOperationResult<SectionAccessTableRepositoryModel>> DuplicateAsync(
            int sourceApplicationId,
            int targetApplicationId,
            IReadOnlyDictionary<int, int> fieldsMapping,
            CancellationToken cToken = default)
        {
            // The source table is read by application id. A failure, or a result without an Id,
            // ends the copy before anything is created.
            var sourceTableResult = await _sectionAccessTableRepository.GetAsync(sourceApplicationId);

            if (sourceTableResult.Failed)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(sourceTableResult.Error);
            }

            if (sourceTableResult.Value?.Id is null)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    new SectionAccessTableNotFoundByApplicationErrorDetails(sourceApplicationId));
            }

            // Field mapping runs before the target table is created, so a mapping failure leaves
            // no new table behind.
            var mappedFieldsResult = MapSectionAccessTableFields(sourceTableResult.Value, fieldsMapping);

            if (mappedFieldsResult.Failed)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(mappedFieldsResult.Error);
            }

            // Only the data set, warehouse schema and owner are copied to the new table. Fields
            // are copied in a later step.
            var targetModel = new CreateSectionAccessTableRepositoryModel
                              {
                                  ApplicationId = targetApplicationId,
                                  DataSetId = sourceTableResult.Value.DataSetId,
                                  DwhSchema = sourceTableResult.Value.DwhSchema,
                                  OwnerId = sourceTableResult.Value.OwnerId,
                              };

            var createResult = await _sectionAccessTableRepository.CreateFromModelAsync(targetModel, cToken);

            if (createResult.Failed)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(createResult.Error);
            }

            // A created table without an Id is treated as an unexpected error, because the field
            // copy below needs that Id.
            if (createResult.Value?.Id is null)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(
                    new UnexpectedErrorDetails("Duplication should produce a valid ID."));
            }

            // Copies the source table's fields to the new table using the array produced by the
            // mapping step.
            var duplicateResult = await _sectionAccessTableRepository.DuplicateFieldsFromSectionAccessTableById(sourceTableResult.Value.Id.Value,
                createResult.Value.Id.Value,
                mappedFieldsResult.Value.ToArray(),
                cToken);

            if (duplicateResult.Failed)
            {
                return OperationResult.Error<SectionAccessTableRepositoryModel>(duplicateResult.Error);
            }

            // The target table is read back by its application id, so the caller gets the stored
            // state including the copied fields.
            return await _sectionAccessTableRepository.GetAsync(targetApplicationId, cToken);
        }

        /// <summary>
        /// Same shape as DuplicateAsync, but with no field mapping step. It uses the repository's
        /// replacement create and replace-fields calls instead of create and duplicate.
        /// </summary>
        public async Task<IOperationResult> ReplaceAsync(
            int sourceApplicationId,
            int targetApplicationId,
            CancellationToken cToken = default)
        {
            var sourceTableResult = await _sectionAccessTableRepository.GetAsync(sourceApplicationId, cToken);

            if (sourceTableResult.Failed)
            {
                return OperationResult.Error(sourceTableResult.Error);
            }

            if (sourceTableResult.Value?.Id is null)
            {
                return OperationResult.Error(
                    new SectionAccessTableNotFoundByApplicationErrorDetails(sourceApplicationId));
            }

            var targetModel = new CreateSectionAccessTableRepositoryModel
                              {
                                  ApplicationId = targetApplicationId,
                                  DataSetId = sourceTableResult.Value.DataSetId,
                                  DwhSchema = sourceTableResult.Value.DwhSchema,
                                  OwnerId = sourceTableResult.Value.OwnerId,
                              };

            var createResult = await _sectionAccessTableRepository.CreateReplacementFromModelAsync(targetModel, cToken);

            if (createResult.Failed)
            {
                return OperationResult.Error(createResult.Error);
            }

            if (createResult.Value?.Id is null)
            {
                return OperationResult.Error(
                    new UnexpectedErrorDetails("Duplication should produce a valid ID."));
            }

            // The result of replacing the fields is returned directly, so its success or error
            // becomes the result of the whole operation.
            return await _sectionAccessTableRepository.ReplaceFieldsFromSectionAccessTableById(
                sourceTableResult.Value.Id.Value,
                createResult.Value.Id.Value,
                cToken);
        }

        /// <summary>
        /// Delegates to the repository, which decides what happens when the table has no
        /// relationship.
        /// </summary>
        public Task<IOperationResult> RemoveRelationshipAsync(int tableId, CancellationToken cToken = default)
        {
            return _sectionAccessTableRepository.RemoveRelationshipAsync(tableId, cToken);
        }

        /// <summary>
        /// The view model is forwarded unchanged. Any validation happens in the repository call.
        /// </summary>
        public async Task<IOperationResult> CreateOrUpdateRelationshipAsync(int tableId,
                                                                            SectionAccessTableRelationshipViewModel input,
                                                                            CancellationToken cToken = default)
        {
            var result = await _sectionAccessTableRepository.CreateOrUpdateRelationshipAsync(tableId, input, cToken: cToken);

            return result;
        }

        public Task<OperationResult<SectionAccessTableRepositoryModel>> UpdateAsync(int tableId, UpdateSectionAccessTableRepositoryModel model, CancellationToken cToken = default)
        {
            return _sectionAccessTableRepository.UpdateAsync(tableId, model, cToken);
        }

        /// <summary>
        /// Public entry point that only reorders the arguments for the private overload below.
        /// </summary>
        public async Task<IOperationResult> CurrentUserHasAccessToMetaInformationAsync(Guid appId,
                                                                   SectionAccessTableRepositoryModel? sectionAccessTable = null,
                                                                   CancellationToken cToken = default
        )
        {
            return await CurrentUserHasAccessToMetaInformationAsync(sectionAccessTable, appId, cToken);
        }

        /// <summary>
        /// Without a passed-in table the application's table is looked up by appId (none gives
        /// that lookup's result). The current user then needs full access: a personal application
        /// or an access row whose ACCESS value is exactly "ADMIN".
        /// </summary>
        private async Task<IOperationResult> CurrentUserHasAccessToMetaInformationAsync(
            SectionAccessTableRepositoryModel? sectionAccessTable,
            Guid appId,
            CancellationToken cToken)
        {
            if (sectionAccessTable == null)
            {
                // A table is only looked up when none was passed in. Passing one skips both the
                // application query and the table query.
                var application = await _applicationRepository.GetAppAsync(appId, cToken);
                var tableResult = await GetAsync(application.Id, cToken);
                if (!tableResult.IsSuccess)
                {
                    return tableResult;
                }

                sectionAccessTable = tableResult.Result;
            }

            // The snapshot is for the user making the current request, keyed by the table's
            // application id and not by the appId argument.
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            var snapshotResult = await GetSectionAccessSnapshotForUserAsync(currentUserId, sectionAccessTable.ApplicationId, cToken);
            // Any status other than Success becomes an error carrying the snapshot's exception,
            // not an access-denied result.
            if (snapshotResult.Status != SectionAccessResultStatus.Success)
            {
                return OperationResult.Error(snapshotResult.Exception);
            }

            // Relies on a successful snapshot always carrying a Result. IsFullAccess alone decides
            // between success and access denied.
            return snapshotResult.Result!.IsFullAccess
                ? OperationResult.Success()
                : OperationResult.AccessDenied();
        }

        /// <summary>
        /// Groups the identity used to build the access query with the signature used in the
        /// snapshot cache key, so both come from the same user info read.
        /// </summary>
        private sealed record SectionAccessUserContext(string UserName,
            string? UserEmail,
            List<string> UserGroupsNames,
            string SignatureHash);
    }
}
