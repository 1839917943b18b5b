/*
 * Manages data sets inside an application's model: it lists the data sets that can be swapped in,
 * replaces one model table with another, binds a duplicated data set, and reads the relationship
 * linked to a section access table. ReplaceDataSetAsync is the main path. It checks read access on
 * the target and rejects targets that already depend on a model table. For each model table it
 * finds the binary, ternary or bridge link to the replaced data set, re-points the stored links
 * with one raw SQL batch, then rebuilds field access and relationship omits.
 * GetDataSetsForReplaceAsync pages the non-direct data sets and uses
 * CheckIfAnyDataSetReadableAsync and CreateModelTableFields to describe each one. The methods work
 * through the shared _db context, the access checker facade and the DWH service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Exceptions.Concrete;
using Microsoft.EntityFrameworkCore;
using System.DirectoryServices.AccountManagement;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.ViewModels.Model;
using LoggableAction = ZaldeTec.Core.Enums.LoggableActions.LoggableAction;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.DTOs.SectionAccessDTOs;
using NLog;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Core.DTOs.ModelRelationships;

namespace ZaldeTec.Services
{
    public sealed partial class ModelService
    {
        /// <summary>
        /// Checks the data sets one at a time, awaiting each read check before the next, and
        /// returns true at the first one the user may read. An empty sequence, or one where every
        /// check fails, yields false.
        /// </summary>
        private async Task<bool> CheckIfAnyDataSetReadableAsync(
            IEnumerable<ApplicationDataSet> dataSets
          , string userId, CancellationToken cToken = default)
        {
            // Each iteration calls the checker with the same user and cancellation token;
            // d.DataSet must be loaded on each ApplicationDataSet or the Id access fails.
            foreach (var d in dataSets)
                if (await _accessCheckerFacade
                           .WithUser(userId)
                           .CheckAsync<DataSet, int>(d.DataSet.Id, AllowOperationType.Read, cToken))
                    return true;

            // Reached only when no data set in the sequence passed the read check, including when
            // the sequence is empty.
            return false;
        }
        /// <summary>
        /// Loads the first section access table together with its relationship links and follows
        /// only the first link. That link is resolved to a binary or ternary relationship and
        /// turned into a view model for the model editor. applicationId is only carried into the
        /// returned view model. Every lookup that finds nothing makes the method return null
        /// instead of throwing.
        /// </summary>
        public async Task<ModelRelationshipViewModel> GetSectionAccessTableRelationshipAsync(
            int applicationId
          , CancellationToken cToken = default)
        {
            // Read-only query, so the loaded entities are not tracked and no later SaveChanges
            // will write them back.
            var sectionAccessTable = await _db.SectionAccessTables
                                              .Include(x => x.RelationshipSectionAccessTables)
                                              .AsNoTracking()
                                              .FirstOrDefaultAsync(cToken);

            // не существует привязанной таблицы
            if (sectionAccessTable == null)
                return null;

            // Only the first linked relationship is used; an empty link collection gives null
            // here, and the switch below then matches no case.
            var relationship =
                sectionAccessTable.RelationshipSectionAccessTables
                                  .FirstOrDefault();

            // The null-conditional makes a missing link switch on null, which falls through to the
            // final return null, as does any relationship type other than Binary or Ternary.
            switch (relationship?.ModelRelationshipType)
            {
                // The binary relationship is re-read by the id stored on the link, with both end
                // tables included so their ColumnAlias values can be put into the view model.
                case RelationshipTypeUsedInModel.Binary:
                    // загрузка
                    var binaryRelationship = await _db.BinaryRelationships
                                                      .Include(x => x.LeftTable)
                                                      .Include(x => x.RightTable)
                                                      .AsNoTracking()
                                                      .FirstOrDefaultAsync(x => x.Id == relationship.ModelRelationshipId, cToken);

                    // если связь не найдена
                    if (binaryRelationship == null)
                        return null;

                    // The related data sets and their fields are collected for the tables that
                    // GetTables returns for this relationship, then materialised by ToList in the
                    // constructor call.
                    var viewModels = _db.GetRelatedDataSetsWithFieldsForAdvancedModels(binaryRelationship.GetTables());

                    // Arguments in order: left and right table ids, their column aliases, the
                    // relationship type, the pair of joined columns, the related data sets, the
                    // relationship row id and the passed-in application id.
                    return new ModelRelationshipViewModel(binaryRelationship.LeftTableId, binaryRelationship.RightTableId
                        , binaryRelationship.LeftTable.ColumnAlias, binaryRelationship.RightTable.ColumnAlias, RelationshipTypeUsedInModel.Binary
                        , new RelationshipFieldViewModel(binaryRelationship.LeftTableColumn, binaryRelationship.RightTableColumn)
                        , viewModels.ToList()
                        , binaryRelationship.Id
                        , applicationId);
                // The ternary relationship needs the middle table and both side relationships with
                // their column and defined-type collections loaded, because GetTables and the
                // related-data-set helper work from this fully loaded graph.
                case RelationshipTypeUsedInModel.Ternary:
                    var ternaryRelationship = await _db.TernaryRelationships
                                                       .Include(x => x.LeftTable)
                                                       .Include(x => x.MiddleTable)
                                                       .Include(x => x.RightTable)
                                                       .Include(x => x.LeftMiddleTableRelationship.LeftMiddleTableColumns)
                                                       .Include(x => x.LeftMiddleTableRelationship.LeftMiddleTableDefinedTypes)
                                                       .Include(x => x.LeftMiddleTableRelationship.MiddleLeftTableColumns)
                                                       .Include(x => x.LeftMiddleTableRelationship.MiddleLeftTableDefinedTypes)
                                                       .Include(x => x.MiddleRightTableRelationship.MiddleRightTableColumns)
                                                       .Include(x => x.MiddleRightTableRelationship.MiddleRightTableDefinedTypes)
                                                       .Include(x => x.MiddleRightTableRelationship.RightMiddleTableColumns)
                                                       .Include(x => x.MiddleRightTableRelationship.RightMiddleTableDefinedTypes)
                                                       .AsNoTracking()
                                                       .FirstOrDefaultAsync(x => x.Id == relationship.ModelRelationshipId, cToken);

                    // если связь не найдена
                    if (ternaryRelationship == null)
                        return null;

                    // Same helper as the binary case, but given the three-table set from the
                    // ternary relationship.
                    var viewModels2 = _db.GetRelatedDataSetsWithFieldsForAdvancedModels(ternaryRelationship.GetTables());
                    // The view model has the same shape as in the binary case and carries only the
                    // outer left and right tables and columns; the middle table shows up only
                    // through the related data sets list.
                    return new ModelRelationshipViewModel(ternaryRelationship.LeftTableId, ternaryRelationship.RightTableId
                        , ternaryRelationship.LeftTable.ColumnAlias, ternaryRelationship.RightTable.ColumnAlias, RelationshipTypeUsedInModel.Ternary
                        , new RelationshipFieldViewModel(ternaryRelationship.LeftTableColumn, ternaryRelationship.RightTableColumn)
                        , viewModels2.ToList()
                        , ternaryRelationship.Id
                        , applicationId);
            }

            // Covers a missing link and relationship types other than Binary and Ternary, such as
            // Bridge.
            return null;
        }
        /// <summary>
        /// Returns one page of the application's non-direct data sets. Each entry lists that data
        /// set's fields and parameters and carries a flag saying whether the user may read any of
        /// its related data sets. A missing ApplicationId or an unknown application gives an error
        /// result whose payload is null.
        /// </summary>
        public async Task<IOperationResult<PagedList<DataSetForReplace>>> GetDataSetsForReplaceAsync(
            ParamsForGettingDataSetsForReplace paramsForGettingDataSets
          , CancellationToken cToken = default)
        {
            // The application is looked up by its external id, so without one there is nothing to
            // match.
            if (!paramsForGettingDataSets.ApplicationId.HasValue)
                return OperationResult.Error<PagedList<DataSetForReplace>>(null);

            // The filtered include keeps only non-direct data sets with their fields; the second
            // include adds parameters to the same application data sets.
            var application = await _db.Applications
                                   .Include(a => a.ApplicationDataSets
                                                  .Where(p => !p.DataSet.IsDirect))
                                   .ThenInclude(ad => ad.DataSet.DataSetFields)
                                   .Include(a => a.ApplicationDataSets)
                                   .ThenInclude(ad => ad.DataSet.DataSetParameters)
                                   .AsNoTracking()
                                   .FirstOrDefaultAsync(a =>
                                                            a.ExternalId == paramsForGettingDataSets.ApplicationId
                                                        , cToken);
            // No application with that external id means an error result, not an empty page.
            if (application == null)
                return OperationResult.Error<PagedList<DataSetForReplace>>(null);

            // получение набора наборов данных
            // из бд
            var appDataSets = application
                             .ApplicationDataSets
                             .Where(p => !p.DataSet.IsDirect)
                             .AsQueryable();
            // Ordering by the EtlTable Id gives the pagination a stable order, so the same data
            // set does not appear on two pages.
            var dataSetsQueryable = appDataSets.Select(axd => axd.DataSet)
                                               .OrderBy(d => ((EtlTable)d).Id)
                                               .AsQueryable();

            // CurrentPage defaults to 1 when the caller leaves it null; the page size is passed
            // through as given.
            var dataSets = await dataSetsQueryable
                                .PgPaginateAsync(
                                                 paramsForGettingDataSets.CurrentPage ?? 1
                                               , paramsForGettingDataSets.PageSize);

            // был обрыв раннее при проверке
            // прав доступа к набору данных
            // (получение каждый раз из бд),
            // поэтому через ToArray переделано
            var pageDataSets = dataSets.Queryable
                                       .Include(ds => ds.DataSetFields)
                                       .ThenInclude(f => f.DisplayFolder)
                                       .Include(ds => ds.DataSetParameters)
                                       .ToArray();
            // Entries are built in a plain loop because each one awaits access checks, which
            // cannot be awaited inside a LINQ Select.
            var items = new List<DataSetForReplace>();
            // Each data set runs its access checks in sequence, so the time grows with the number
            // of data sets on the page times the number of their relationships.
            foreach (var ds in pageDataSets)
            {
                // A data set whose ExternalId is Guid.Empty gets an empty name. Fields come first
                // and then parameters. The permission flag is true when the user can read at least
                // one data set returned by GetRelationships.
                items.Add(new DataSetForReplace
                {
                    DataSetId = ((EtlTable)ds).Id
                  , DataSetName = ds.ExternalId == Guid.Empty ? string.Empty : ds.Name
                  , AccessibleFields = CreateModelTableFields(ds.DataSetFields
                                                               , ds.DataSetParameters)
                  , IfCurrenUserHavePermissionToGetColumns = await CheckIfAnyDataSetReadableAsync(ds.GetRelationships()
                                                                                                 , paramsForGettingDataSets.UserId
                                                                                                 , cToken)
                });
            }

            // The page keeps the pagination's CurrentPage and Queryable but replaces Items with
            // the entries built above.
            var foundDataSets = new PagedList<DataSetForReplace>
            {
                CurrentPage = dataSets.CurrentPage
              , Queryable = dataSets.Queryable
              , Items = items.ToArray()
            };

            // Success wraps the page even when it has no items.
            return OperationResult.Success(foundDataSets);
        }
        /// <summary>
        /// Loads the application with its data sets and recalculates field placement for it.
        /// Recalculation is skipped when a DWH-backed data set has not been sized yet. An unknown
        /// application id gives an error result.
        /// </summary>
        public async Task<IOperationResult> SwitchToNewQueryBuilderAsync(
            int applicationId
          , CancellationToken cToken = default)
        {
            var application = await _db.Applications
                                   .Include(a => a.ApplicationDataSets)
                                   .FirstOrDefaultAsync(x => x.Id == applicationId
                                                        , cToken);
            // Error result without a message when the application id does not exist.
            if (application == null)
                return OperationResult.Error();

            // в целях шаблонизации модели
            if (application.ApplicationDataSets
                           // только в случае
                           // работы моделей через DWH
                           .Where(p => p.DataSet != null && _dwhService.UseDwh(p.DataSet))
                           .Any(x => x.Width == 0 || x.Height == 0))
            {
                // Success without recalculation: for example, one DWH data set with Width 0 and
                // Height 300 returns here and leaves the placement untouched.
                return OperationResult.Success();
            }

            // Only reached when every DWH-backed data set has a non-zero width and height, or when
            // there are none.
            return await RecalculateModelTablesFieldsPlacementAsync(application, cToken);
        }
        /// <summary>
        /// Replaces the model table identified by currentDataSetId with targetDataSetId inside one
        /// application. Several checks run first: read access on the target, no dependency between
        /// the target and the existing model tables, and a matching data source. Then, for each
        /// model table, the method finds its link to the replaced data set, re-points the stored
        /// rows with raw SQL, and rebuilds field access and relationship omits. Several failures
        /// return an error result, and a data source mismatch throws EntityException.
        /// </summary>
        public async Task<IOperationResult> ReplaceDataSetAsync(
            int applicationId
          , int currentDataSetId
          , int targetDataSetId
          , string userId
          , CancellationToken cToken = default)
        {
            // Any failure to load the application becomes a bare error result, without the inner
            // error.
            var getAppResult = await GetApplicationAsync(applicationId, cToken);
            if (getAppResult.IsError)
                return OperationResult.Error();

            // The loaded application provides the Id used to filter every query and SQL statement
            // below.
            var application = getAppResult.Result;

            // проверка доступов на чтение на запрашиваемый набор данных
            var checkAccessResult = await _accessCheckerFacade.WithUser(userId)
                                                              .CheckAsync<DataSet, int>(targetDataSetId
                                                                                      , AllowOperationType.Read);
            // A user without read access to the target gets an error result before anything is
            // changed.
            if (!checkAccessResult)
                return OperationResult.Error();

            // The target is loaded untracked with its fields and parameters; it is only read and
            // is used as the value source for the SQL updates and field lists.
            var targetDataSet = await _db.DataSets
                                         .Include(x => x.DataSetFields)
                                         .Include(x => x.DataSetParameters)
                                         .AsNoTracking()
                                         .FirstOrDefaultAsync(x => ((EtlTable)x).Id == targetDataSetId
                                                             , cToken);

            // These tracked links are loaded before any SQL runs, so their DataSetId values
            // reflect the model as it was before the replacement.
            var applicationDataSets = await _db.ApplicationDataSets
                                               .Where(x => x.ApplicationId == application.Id)
                                               .Include(x => x.DataSet.DataSetFields)
                                               .Include(x => x.DataSet.DataSetParameters)
                                               .ToArrayAsync(cToken);
            // Ids of every data set linked to the application, used to select the model tables
            // below.
            var applicationDataSetIds = applicationDataSets.Select(x => x.DataSetId).ToArray();

            // The model tables: non-direct data sets linked to this application. The main loop
            // handles each of them, and when there are none the fallback block near the end runs
            // instead.
            var existingDataSetWithAppTables = await _db.DataSets
                                                        .Include(x => x.DataSetFields)
                                                        .Include(x => x.DataSetParameters)
                                                        .Where(x => !x.IsDirect
                                                                 && applicationDataSetIds
                                                                   .Contains(((EtlTable)x).Id))
                                                        .ToArrayAsync(cToken);
            // Declared outside the loop, so a type found for one model table stays set for the
            // next one unless that iteration overwrites it.
            RelationshipTypeUsedInModel? relationshipType = null;
            // Holds a binary or ternary relationship row id, or the model table's own id in the
            // bridge case; it is passed as the TernaryRelationshipId filter of the SQL batch.
            int? relationshipId = null;

            // The result is used as a collection of field or parameter ids that the user's access
            // rule omits for the target data set.
            var omitFields = await _accessCheckerFacade.WithUser(userId)
                                                       .OmitCheckAsync<DataSet, int>(targetDataSetId, cToken);
            // Starts with a null payload and stays null unless omit ids exist; the fallback block
            // near the end only runs when this payload is not null.
            var fieldsWithoutOmits = new OperationResult<IEnumerable<DataSetFieldDTO>>(null, null);

            // проверяем, были ли какие-либо
            // поля, для которых действует это исключение
            if (omitFields.Result.Any())
            {
                // Only the column alias of each accessible field is projected, because later code
                // compares fields only by alias.
                fieldsWithoutOmits = await _accessCheckerFacade.WithUser(userId)
                                                               .GetAccesibleFieldsAsync<DataSet, int, DataSetFieldDTO>(
                                                                targetDataSetId
                                                              , cToken
                                                              , select: x => new DataSetFieldDTO
                                                              {
                                                                  ColumnAlias = x.ColumnAlias
                                                              });
            }

            // проверка: находится ли целевой набор данных в другом наборе данных?
            foreach (var ds in existingDataSetWithAppTables)
            {
                // Replacement is refused when, within this application, the target is recorded as
                // using any current model table; for example, a target 12 with a row
                // TargetDataSetId 12, UsedDataSetId 7 for model table 7 returns an error.
                var isDataSetsRelated = await _db.InDataSetsRelationships
                                                 .AsNoTracking()
                                                 .AnyAsync(x => x.TargetDataSetId == ((EtlTable)targetDataSet).Id
                                                             && x.UsedDataSetId == ((EtlTable)ds).Id
                                                             && x.ApplicationId == application.Id
                                                          , cToken);
                if (isDataSetsRelated)
                    return OperationResult.Error();
            }

            // Runs once all dependency checks have passed but before the data source check below,
            // so it has already run when that check throws.
            await ClearReplaceantDataSetsAsync(application.Id, targetDataSetId, cToken);

            // A target counts as DWH-backed according to the DWH service; the same test is counted
            // over the model tables.
            var isTargetDataSetDwh = _dwhService.UseDwh(targetDataSet);
            var existingDataSetWithAppDwhTablesCount = existingDataSetWithAppTables.Count(_dwhService.UseDwh);

            // A non-DWH target cannot enter an application that already holds DWH-backed tables.
            // The reverse case, a DWH target in an application without DWH tables, passes this
            // check.
            if (!isTargetDataSetDwh && existingDataSetWithAppDwhTablesCount > 0)
            {
                throw new EntityException(_dataSetLocalizer["AppAlreadyHasDatasetsFromDifferentDataSource"].Value);
            }

            // Each model table is checked for a link to the replaced data set. If one is found,
            // the stored links are moved to the target and the relationships are then recomputed.
            foreach (var modelDataSetForReplace in existingDataSetWithAppTables)
            {
                // поиск связей данных
                var binaryRelationship = await _db.BinaryRelationships
                                                  .AsNoTracking()
                                                  .FirstOrDefaultAsync(
                                                                       x => (x.LeftTableId == currentDataSetId
                                                                             || x.RightTableId == currentDataSetId)
                                                                            && x.ApplicationId
                                                                            == applicationId
                                                                            && (x.LeftTableId == modelDataSetForReplace.Id
                                                                                || x.RightTableId
                                                                                == modelDataSetForReplace.Id)
                                                                      , cToken);
                // A binary relationship counts when one end is the replaced data set and one end
                // is this model table, within the same application.
                if (binaryRelationship != null)
                {
                    relationshipType = RelationshipTypeUsedInModel.Binary;
                    relationshipId = binaryRelationship.Id;
                }

                // The ternary search also looks at the middle table of either side relationship,
                // so a data set used only as a middle table is found too.
                var ternaryalRelationship = await _db.TernaryRelationships
                    .Include(x => x.LeftMiddleTableRelationship)
                    .Include(x => x.MiddleRightTableRelationship)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => (x.LeftTableId == currentDataSetId
                                               || x.RightTableId == currentDataSetId
                                               || x.LeftMiddleTableRelationship.MiddleTableId == currentDataSetId
                                               || x.MiddleRightTableRelationship.MiddleTableId == currentDataSetId)
                                              && x.ApplicationId == application.Id
                                              && (x.LeftTableId == modelDataSetForReplace.Id
                                                  || x.RightTableId == modelDataSetForReplace.Id
                                                  || x.LeftMiddleTableRelationship.MiddleTableId
                                                  == modelDataSetForReplace.Id
                                                  || x.MiddleRightTableRelationship.MiddleTableId
                                                  == modelDataSetForReplace.Id)
                                        , cToken);
                // Checked after the binary one, so when both exist the ternary type and id win.
                if (ternaryalRelationship != null)
                {
                    relationshipType = RelationshipTypeUsedInModel.Ternary;
                    relationshipId = ternaryalRelationship.Id;
                }

                // проверяем, была ли найдена какая-либо связь данных, иначе, если это не
                // обычный набор данных, продолжаем проверку на независимую таблицу
                var sectionAccessTable = ternaryalRelationship == null && binaryRelationship == null
                    ? await _db.ApplicationModelSectionAccessTables
                               .Include(x => x.SectionAccessTable)
                               .FirstOrDefaultAsync(x => x.ApplicationId
                                                        == application.Id
                                                , cToken)
                    : null;

                // With no direct link, the model table can still be reached through the
                // application's section access table, which is treated as a bridge.
                if (ternaryalRelationship == null && binaryRelationship == null)
                {
                    // если приложение не содержит независимую таблицу
                    // либо независимая таблица не привязанна, закрываем проверку
                    if (sectionAccessTable == null
                     || await _db.RelationshipSectionAccesTables
                                 .AsNoTracking()
                                 .FirstOrDefaultAsync(
                                                      x => x.SectionAccessTableId
                                                           == sectionAccessTable
                                                              .SectionAccessTable.Id
                                                           && (x.ModelRelationshipId == binaryRelationship.Id
                                                               || x.ModelRelationshipId
                                                               == ternaryalRelationship.Id)
                                                  , cToken) == null)
                    {
                        // Skips the SQL update and the relationship rebuild for this model table,
                        // so it keeps its current rows.
                        continue;
                    }

                    // Looks for the target using the section access table in this application.
                    var isTargetDataSetDependsOnSectionTable = await _db.InDataSetsRelationships
                                                                        .AsNoTracking()
                                                                        .AnyAsync(
                                                                                  x => x
                                                                                           .TargetDataSetId
                                                                                       == ((EtlTable)targetDataSet)
                                                                                          .Id
                                                                                       && x.UsedDataSetId
                                                                                       == sectionAccessTable
                                                                                          .SectionAccessTable.Id
                                                                                       && x.ApplicationId
                                                                                       == application.Id
                                                                            , cToken);
                    // Looks for the opposite direction: the section access table using the target.
                    var isSectionTableDependsOnTargetTable = await _db.InDataSetsRelationships
                                                                      .AsNoTracking()
                                                                      .AnyAsync(
                                                                                x => x.UsedDataSetId
                                                                                     == ((EtlTable)targetDataSet).Id
                                                                                     && x
                                                                                        .TargetDataSetId
                                                                                     == sectionAccessTable
                                                                                        .SectionAccessTable.Id
                                                                                     && x.ApplicationId
                                                                                     == application.Id
                                                                          , cToken);

                    // если уже имеется
                    // такое отношение
                    if (isTargetDataSetDependsOnSectionTable || isSectionTableDependsOnTargetTable)
                        return OperationResult.Error();

                    // Bridge marks that both binary ends are moved to the target and that the omit
                    // aliases come from the section access table fields.
                    relationshipType = RelationshipTypeUsedInModel.Bridge;
                    // In the bridge case the id stored is the model table's EtlTable id, and the
                    // SQL batch below then matches it against TernaryRelationshipId.
                    relationshipId = ((EtlTable)modelDataSetForReplace).Id;
                }

                // переносим связи
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                    -- пакет запросов, который отвечает за смену набора данных в модели 
                    -- моделей данных
                    BEGIN;
                       -- переносим связи
                       UPDATE public.""ApplicationDataSet""
                       SET ""DataSetId"" = {((EtlTable)targetDataSet).Id}
                       WHERE ""ApplicationId"" = {application.Id}
                         AND ""DataSetId"" = {((EtlTable)modelDataSetForReplace).Id};
    
                       -- переносим отношения наборов данных для новой таблицы
                       UPDATE public.""InDataSetsRelationships""
                       SET ""UsedDataSetId"" = {((EtlTable)targetDataSet).Id}
                       WHERE ""ApplicationId"" = {application.Id}
                         AND ""UsedDataSetId"" = {((EtlTable)modelDataSetForReplace).Id};
    
                       -- обновляем бинарное отношение
                       UPDATE public.""BinaryRelationships""
                       SET ""LeftTableId"" = {((relationshipType == RelationshipTypeUsedInModel.Bridge
                                                || binaryRelationship?.LeftTableId == ((EtlTable)modelDataSetForReplace).Id)
                        ? ((EtlTable)targetDataSet).Id
                        : ((EtlTable)modelDataSetForReplace).Id)}
                         , 	""RightTableId"" 	= {(relationshipType == RelationshipTypeUsedInModel.Bridge
                                                    || binaryRelationship?.RightTableId == ((EtlTable)modelDataSetForReplace).Id
                        ? ((EtlTable)targetDataSet).Id
                        : ((EtlTable)modelDataSetForReplace).Id)}
                       WHERE ""ApplicationId"" = {application.Id}
                        AND (""LeftTableId"" = {((EtlTable)modelDataSetForReplace).Id} OR ""RightTableId"" = {((EtlTable)modelDataSetForReplace).Id});
                       
                       -- обновляем терничное отношение (после получения бинарного)
                       UPDATE public.""TernaryRelationships""
                       SET ""LeftTableId"" = CASE
                        WHEN ""LeftTableId"" = {((EtlTable)modelDataSetForReplace).Id} THEN {((EtlTable)targetDataSet).Id}
                        ELSE ""LeftTableId""
                       END
                         , 	""RightTableId"" = CASE
                        WHEN ""RightTableId"" = {((EtlTable)modelDataSetForReplace).Id} THEN {((EtlTable)targetDataSet).Id}
                        ELSE ""RightTableId""
                       END
                       WHERE ""ApplicationId"" = {application.Id}
                        AND (""LeftTableId"" = {((EtlTable)modelDataSetForReplace).Id} OR ""RightTableId"" = {((EtlTable)modelDataSetForReplace).Id});
    
                       UPDATE ""TernaryBinaryRelationship""
                       SET ""LeftTableId"" = CASE
                            WHEN ""LeftTableId"" = {((EtlTable)modelDataSetForReplace).Id} THEN {((EtlTable)targetDataSet).Id}
                            ELSE ""LeftTableId""
                       END,
                            ""RightTableId"" = CASE
                            WHEN ""RightTableId"" = {((EtlTable)modelDataSetForReplace).Id} THEN {((EtlTable)targetDataSet).Id}
                            ELSE ""RightTableId""
                       END
                       WHERE ""TernaryRelationshipId"" = {relationshipId}
                           AND EXISTS (
                             SELECT 1 
                             FROM ""TernaryRelationships"" AS tr
                             WHERE tr.""Id"" = ""TernaryBinaryRelationship"".""TernaryRelationshipId""
                               AND tr.""ApplicationId"" = {application.Id}
                               AND (tr.""LeftTableId"" = {((EtlTable)modelDataSetForReplace).Id} OR tr.""RightTableId"" = {((EtlTable)modelDataSetForReplace).Id})
                           );   
                    COMMIT;
                   ");

                // получение распределения наборов данных
                var existingDataSetWithAppTablesInApp = applicationDataSets
                                                       .ToArray();

                // The SQL batch before this line runs as one BEGIN/COMMIT block with every
                // interpolated value sent as a parameter. It moves the application's links and
                // InDataSetsRelationships rows from the model table to the target and rewrites the
                // binary ends. Ternary ends and the linked TernaryBinaryRelationship rows are
                // changed only where they equal the model table. The in-memory snapshot taken
                // earlier still holds the pre-update DataSetId values, so this lookup finds the
                // target only if it was already linked.
                var findDataSet = existingDataSetWithAppTablesInApp
                                 .FirstOrDefault(x => ((EtlTable)x.DataSet).Id == targetDataSet.Id);

                // When the target is not among the original links, a new link is added and saved
                // at once. Its DataSetId is set to the model table's id.
                if (findDataSet == null)
                {
                    findDataSet = new ApplicationDataSet
                    {
                        ApplicationId = application.Id
                      , DataSetId = modelDataSetForReplace.Id
                    };

                    _db.ApplicationDataSets.Add(findDataSet);
                    await _db.SaveChangesAsync(cToken);
                }

                // Old relationship records of the replaced model table are removed before field
                // access is recalculated.
                await RemoveApplicationDataSetRelationshipsAsync(modelDataSetForReplace.Id
                                                               , application.Id
                                                               , cToken);

                // Field access is recomputed from the application as it now stands; a failure
                // stops the whole replacement with an error result.
                var getResult = await UpdateModelFieldAccessAsync(application, cToken);
                if (getResult.IsError)
                    return OperationResult.Error();

                // Every data set in the database is loaded with its fields and parameters and
                // converted to the lite form that the relationship update reads from.
                var dataSetsLite = new ModelDataSetsWithFieldsLite(
                                                                   (await _db.DataSets
                                                                             .Include(x => x.DataSetFields)
                                                                             .Include(x => x.DataSetParameters)
                                                                             .ToArrayAsync(cToken)
                                                                   ).Select(x => x
                                                                                     .ToDataSetWithFieldsLite()));
                // Relationships are re-read after the SQL batch, so they already point at the
                // target data set.
                var relationships = await GetUpdatedRelationshipsAsync(application.Id, cToken);

                // The ids are read through a TernaryRevisedBase cast. The projection is lazy, so
                // each item is built while the loop below runs.
                IEnumerable<ModelRelationshipDTO> convertedRelationships = relationships.Result.Select(
                                                         x => new ModelRelationshipDTO
                                                         {
                                                             LeftTable = x.LeftTable
                                                           , LeftTableId = ((TernaryRevisedBase)x).LeftTableId
                                                           , RightTable = x.RightTable
                                                           , RightTableId = ((TernaryRevisedBase)x).RightTableId
                                                           , ExternalOmits = x.ExternalOmits
                                                         });

                foreach (var appRelationship in convertedRelationships)
                {
                    // In the bridge case the omit aliases come from the section access table
                    // fields; otherwise they come from the fields of the model table being
                    // replaced.
                    var relatedFields = relationshipType == RelationshipTypeUsedInModel.Bridge
                                        ? sectionAccessTable.SectionAccessTable.TableFields
                                                            .Select(x => x.ColumnAlias)
                                        : ((EtlTable)modelDataSetForReplace).DataSetFields
                                                                            .Select(x => x.ColumnAlias);

                    // DWH-backed tables match omit ids against their fields, while other tables
                    // match them against their parameters; each match keeps its id and column
                    // alias.
                    var modelDataSetForOmit = _dwhService.UseDwh(modelDataSetForReplace)
                        ? modelDataSetForReplace.DataSetFields
                                                .Where(x => omitFields.Result.Contains(((EtlTableField)x).Id))
                                                .Select(x => (((EtlTableField)x).Id, ((EtlTableField)x).ColumnAlias))
                                                .ToArray()
                        : modelDataSetForReplace.DataSetParameters
                                                .Where(x => omitFields.Result.Contains(x.Id))
                                                .Select(x => (x.Id, x.ColumnAlias))
                                                .ToArray();

                    // Keeps only the omit ids whose alias is among the related fields; for
                    // example, omits (5,"a") and (9,"b") with related aliases {"a"} give [5].
                    var omitIds = modelDataSetForOmit.Where(x => relatedFields.Contains(x.ColumnAlias))
                                                     .Select(x => x.Id)
                                                     .ToArray();

                    // Each application relationship is updated with the lite data sets and the
                    // filtered omit ids; the first failure returns an error result.
                    var updatedRelationship = await UpdateRelationshipIfExistsAsync(appRelationship
                                                                                  , dataSetsLite
                                                                                  , application
                                                                                  , omitIds);

                    // Failure here leaves the SQL changes already committed by the batch above.
                    if (updatedRelationship.IsError)
                        return OperationResult.Error();
                }
            }

            // прехват в случае, если проверка на таблицу доступов пройдена,
            //  но набор данных не привязан к приложению.
            // JSON Meta Data о наборах данных не обновляется, так как 
            // они не используются в json
            // не зависимо от того, пришел ли список no_omit_fields или он null
            if (fieldsWithoutOmits.Result != null
             && existingDataSetWithAppTables.Length == 0)
            {
                // Runs when omit fields exist and the application had no model tables. The
                // target's fields whose alias appears in the accessible list become model table
                // fields.
                var omitExcludedFields = targetDataSet.DataSetFields
                                                      .Where(x => fieldsWithoutOmits.Result
                                                                                    .Select(y => y.ColumnAlias)
                                                                                    .Contains(((EtlTableField)x)
                                                                                            .ColumnAlias))
                                                      .Select(x => new ApplicationModelTableField
                                                       {
                                                           FiledId = ((EtlTableField)x).Id
                                                         , FieldType = x.FieldType
                                                         , ColumnName = ((EtlTableField)x).ColumnName
                                                         , ColumnAlias = ((EtlTableField)x).ColumnAlias
                                                         , DataType = ((EtlTableField)x).DataType
                                                       }).ToArray();

                // Field ids of the accessible fields, used to split the target's fields into two
                // groups.
                var omitIds = omitExcludedFields.Select(x => x.FiledId).ToList();
                // Fields whose id is not among the accessible ids, mapped to the same record
                // shape.
                var convertedFields = targetDataSet.DataSetFields
                                                   .Where(x => !omitIds.Contains(((EtlTableField)x).Id))
                                                   .Select(x => new ApplicationModelTableField
                                                    {
                                                        FiledId = ((EtlTableField)x).Id
                                                      , FieldType = x.FieldType
                                                      , ColumnName = ((EtlTableField)x).ColumnName
                                                      , ColumnAlias = ((EtlTableField)x).ColumnAlias
                                                      , DataType = ((EtlTableField)x).DataType
                                                    });

                // DWH-backed targets contribute no parameters; other targets use their own
                // parameters.
                var dataSetParams = _dwhService.UseDwh(targetDataSet)
                    ? Array.Empty<DataSetParameter>()
                    : targetDataSet.DataSetParameters;
                // Parameters are presented as Calculated fields and keep their own id, name, alias
                // and data type.
                IEnumerable<ApplicationModelTableField> paramFields = dataSetParams
                                                                     .Select(x => new ApplicationModelTableField
                                                                      {
                                                                          FiledId = x.Id
                                                                        , FieldType =
                                                                              DataSetFieldType.Calculated
                                                                        , ColumnName = x.ColumnName
                                                                        , ColumnAlias = x.ColumnAlias
                                                                        , DataType = x.DataType
                                                                      });

                // Field placement for the whole application is recalculated, and a failure turns
                // into an error result.
                var accessFieldRes = await RecalculateModelTablesFieldsPlacementAsync(application, cToken);

                if (accessFieldRes.IsError)
                    return OperationResult.Error();
            }

            // Saves whatever is still pending on the tracked entities of the context before
            // reporting success.
            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }

        /// <summary>
        /// Builds one array that describes a data set: its fields first, then its parameters as
        /// Calculated entries; for example, 3 fields and 2 parameters give 5 entries, fields at
        /// index 0 to 2.
        /// </summary>
        private ApplicationModelTableField[] CreateModelTableFields(IEnumerable<DataSetField> dataSetFields, IEnumerable<DataSetParameter> dataSetParameters)
        {
            // разкрытие чейна в массив из-за многократной проверки прав доступа
            var accessibleFields = dataSetFields.Select(field => new ApplicationModelTableField
            {
                FiledId = ((EtlTableField)field).Id
              , FieldType = field.FieldType
              , ColumnName = ((EtlTableField)field).ColumnName
              , ColumnAlias = ((EtlTableField)field).ColumnAlias
              , DataType = ((EtlTableField)field).DataType
            }).ToArray();
            // Parameters get the Calculated field type regardless of their own kind, which keeps
            // them apart from regular columns.
            ApplicationModelTableField[] paramFields = dataSetParameters.Select(param => new ApplicationModelTableField
            {
                FiledId = param.Id
              , FieldType = DataSetFieldType.Calculated
              , ColumnName = param.ColumnName
              , ColumnAlias = param.ColumnAlias
              , DataType = param.DataType
            }).ToArray();

            // Fields then parameters, as a fresh array that callers can enumerate many times.
            return accessibleFields.Concat(paramFields).ToArray();
        }

        /// <summary>
        /// Привязка дубликата набора данных к приложению
        /// </summary>
        public async Task BindDuplicatedDataSetToApplicationAsync(
            Guid? applicationId
            , DataSet originalDataSet
            , DataSet duplicatedDataSet)
        {
            // Both data sets are required. A null applicationId means the duplicate belongs to no
            // application, and the method returns without touching the database.
            ArgumentNullException.ThrowIfNull(originalDataSet);
            ArgumentNullException.ThrowIfNull(duplicatedDataSet);

            // если набор данных не предполагает
            // привязку к приложению
            if (applicationId is null)
                return;

            // Looked up by external id; the entity is tracked, so changes to DatasourceId below
            // are saved with the final SaveChanges.
            var application = await _db.Applications
                                       .FirstOrDefaultAsync(x => x.ExternalId == applicationId.Value);

            // Before throwing, a failed Replace audit event is recorded for the duplicate data
            // set.
            if (application == null)
            {
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Replace
                    , "dataSet"
                    , duplicatedDataSet.Name
                    , ((EtlTable)duplicatedDataSet).Id
                    , "Failed"
                    , "Application is not found");

                // The localized message goes to the caller through EntityException.
                throw new EntityException(_localizer["ApplicationIsNotFound"]);
            }

            // получение данных по источнику данных
            var targetDataSource = await _db.DataSources
                                            .FirstOrDefaultAsync(x => x.Id == duplicatedDataSet.DataSourceId);

            // если присутствует DS с Id = 0 (дефолтное значение),
            // то мы устанавливаем id DS
            if (application.DatasourceId == 0)
            {
                // A DatasourceId of 0 counts as unset. A DWH-backed duplicate takes the first
                // DWH-category source, which throws if none exists; otherwise the duplicate's own
                // data source is used.
                application.DatasourceId = _dwhService.UseDwh(duplicatedDataSet)
                    ? (await _db.DataSources
                                                             .FirstAsync(x => x.Category == DataSourceCategory.DWH)).Id
                    : targetDataSource.Id;
                // Marks the application as modified so the new DatasourceId is written.
                _db.Applications.Update(application);
            }
            // иначе если id app (DS) не являяется id нового DS,
            // то возникает ошибка, так как app может работать только с одним DS
            else if (application.DatasourceId != targetDataSource.Id)
            {
                // When the sources differ, a DWH-backed duplicate moves the application to the DWH
                // source.
                if (_dwhService.UseDwh(duplicatedDataSet))
                {
                    application.DatasourceId = (await _db.DataSources.FirstAsync(x => x.Category == DataSourceCategory.DWH)).Id;
                }
                else
                {
                    // A non-DWH duplicate from another source is only allowed while the
                    // application has no linked data sets; otherwise the method throws with the
                    // localized message.
                    if (await _db.ApplicationDataSets.Where(x => x.ApplicationId == application.Id).AnyAsync())
                    {
                        throw new EntityException(_dataSetLocalizer["AppAlreadyHasDatasetsFromDifferentDataSource"].Value);
                    }
                    // With no linked data sets, the application switches to the duplicate's
                    // source.
                    application.DatasourceId = targetDataSource.Id;
                    _db.Applications.Update(application);
                }
            }

            // получение информации о распределении наборов
            var placement = await _db.ApplicationDataSets
                                     .FirstOrDefaultAsync(x => x.ApplicationId == application.Id
                                                            && x.DataSetId
                                                            == ((EtlTable)originalDataSet).Id)
                         ?? throw new InvalidOperationException($"Not found relationship data set " +
                                                 $"(id: {((EtlTable)originalDataSet).Id}) to application " +
                                                 $"(id: {application.ExternalId}).");

            // добавление целевого набора к приложению
            var relationship = new ApplicationDataSet
            {
                ApplicationId = application.Id
              , DataSetId = ((EtlTable)duplicatedDataSet).Id
              , Width = placement.Width
              , Height = placement.Height
            };
            // The new link copies Width and Height from the original's placement, so the duplicate
            // takes the same size. If the original is not linked to the application,
            // InvalidOperationException is thrown. AddAsync only stages the row.
            await _db.AddAsync(relationship);

            // Makes sure the application is also linked to the duplicate's data source, adding
            // that pair only when it is missing.
            var appDataSource = await _db.ApplicationDataSources.FirstOrDefaultAsync(x =>
                x.ApplicationId == application.Id
                && x.DataSourceId == targetDataSource.Id);

            // No existing pair means a new ApplicationDataSource row is created.
            if (appDataSource == null)
            {
                appDataSource = new ApplicationDataSource
                {
                    ApplicationId = application.Id
                    ,
                    DataSourceId = targetDataSource.Id
                };
                // Staged together with the data set link, so both are written by the same
                // SaveChanges.
                await _db.AddAsync(appDataSource);
            }

            // One save writes the data source change, the new data set link and any new
            // application-data-source row together.
            await _db.SaveChangesAsync();
        }
    }
}
