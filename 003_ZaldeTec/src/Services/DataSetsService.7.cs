/*
 * Deletes data sets, suggests free alternatives when a desired data set name is taken, and gathers
 * admin details about a data set's owner and connected resources. Deletion runs in two stages:
 * DeleteDataSetAsync loads the data set with its fields, checks delete access and audits each
 * failure, then hands off to DeleteDataSetNoAccessCheckAsync for the cleanup. That cleanup removes
 * filters on the data set's fields from every linked application, marks load schedulers for
 * removal, drops warehouse storage, removes the data set, and ends with SaveChangesAsync on the
 * shared context. Name resolution checks the repository and, when the name exists, builds numbered
 * variants of the unmasked name and keeps those not already used. The naming and admin methods
 * turn any exception into an error result instead of throwing.
 */
using AutoMapper;
using AutoMapper.Internal;
using DocumentFormat.OpenXml.Presentation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using MySqlX.XDevAPI.Relational;
using MySqlX.XDevAPI.Relational.Legacy;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Numerics;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;
using ZaldeTec.Database.Entities.FormulaModel;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.JavaScriptFilters;
using ZaldeTec.Database.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Options;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.DataSetFields;
using ZaldeTec.DTOs.DataSetFields.Calculated;
using ZaldeTec.DTOs.DataSetFields.Vanguard;
using ZaldeTec.DTOs.DataSetFilters;
using ZaldeTec.DTOs.DataSetFilters.JavaScript;
using ZaldeTec.DTOs.DataSetFilters.JavaScript.Queries;
using ZaldeTec.DTOs.WordResolutionsDTOs;
using ZaldeTec.Formulas.Interfaces.Models.FormulaModel;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.WordAdvisors.Helpers;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Shared.Admin.Public;
using ZaldeTec.ViewModels.Shared.DataSetFields;
using ZaldeTec.ViewModels.Shared.DataSetFields.Calculated;
using ZaldeTec.ViewModels.Shared.DataSetFields.Vanguard;
using ZaldeTec.ViewModels.Shared.DataSetFilters;
using ZaldeTec.ViewModels.Shared.DataSetFilters.JavaScript;
using ZaldeTec.ViewModels.Shared.DataSetFilters.JavaScript.Queries;
using ZaldeTec.ViewModels.Shared.External.VkAds;
using ZaldeTec.ViewModels.Shared.External.Yandex.Direct;
using ZaldeTec.ViewModels.Shared.External.Yandex.Market;
using ZaldeTec.ViewModels.Shared.ExternalUser;
using ZaldeTec.ViewModels.Shared.ExternalUser.ApiSource;
using ZaldeTec.ViewModels.Shared.FormulaModel;
using ZaldeTec.ViewModels.Shared.FormulaModel.AggregationFunctions;
using ZaldeTec.ViewModels.Shared.FormulaModel.FormulaExplanation;
using ZaldeTec.ViewModels.Shared.FormulaModel.OperatorModels;
using ZaldeTec.ViewModels.Shared.SqlQueries;
using ZaldeTec.ViewModels.Shared;
using ZaldeTec.ViewModels.Shared.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.SerializationTypes.Admin.Related;
using ZaldeTec.Database.DbHelpers;
using ZaldeTec.Services.Exceptions;
using System.Threading.Channels;
using ZaldeTec.Services.WordAdvisors;

namespace ZaldeTec.Services
{
    public sealed partial class DataSetsService : IDataSetsService
    {
        /// <summary>
        /// Fields are included because the no-check deletion reads targetDataSet.Fields to collect
        /// the field ids whose filters must be removed.
        /// </summary>
        public async Task<IOperationResult> DeleteDataSetAsync(int datasetId, bool needAudit, CancellationToken cToken)
        {
            var dataset = await _db.DataSets
                .Include(s => s.Fields)
                .FirstOrDefaultAsync(f => f.Id == datasetId, cToken);

            // A missing data set is audited with a null name and id 0, then reported as a
            // localized error.
            if (dataset == null)
            {
                if (needAudit)
                {
                    await _auditService.AddEventAuditRecordAsync(LoggableAction.Remove, "dataSet", null, 0,
                        "Failed", "DataSet is not found");
                }
                return OperationResult.Error(new Exception(_localizer["DataSetIsNotFound"]));
            }

            // Name and id are read before the access check so the denied branch can write an audit
            // record that identifies the data set.
            var datasetName = dataset.Name;
            var datasetEtlTableId = dataset.Id;
            // Only a passing check deletes; the success audit then comes from the no-check method,
            // so this method audits failures only.
            if (await _accessCheckerFacade.CheckAsync(dataset, AllowOperationType.Delete, cToken))
            {
                return await DeleteDataSetNoAccessCheckAsync(dataset, needAudit, cToken);
            }

            if (needAudit)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Remove, "dataSet",
                    datasetName,
                    datasetEtlTableId, "Failed", "AccessDenied");
            }
            return OperationResult.AccessDenied();
        }

        /// <summary>
        /// Performs no permission check, so callers must already have verified delete access; the
        /// data set must arrive with Fields loaded, and a null argument throws
        /// ArgumentNullException.
        /// </summary>
        public async Task<IOperationResult> DeleteDataSetNoAccessCheckAsync(DataSet targetDataSet, bool needAudit, CancellationToken cToken)
        {
            ArgumentNullException.ThrowIfNull(targetDataSet, nameof(targetDataSet));

            var datasetName = targetDataSet.Name;
            var etlTableId = targetDataSet.Id;

            var fieldsIds = targetDataSet.Fields.Select(f => f.Id).ToArray();
            // Applications are found through the ApplicationDataSets link rows for this data set
            // id.
            var appsIds = await _db.ApplicationDataSets.Where(s => s.DataSetId == targetDataSet.Id)
                .Select(s => s.ApplicationId).ToArrayAsync(cToken);

            // One filter-removal call per linked application, each given the full field id list;
            // for example, apps 3 and 7 with fields 11 and 12 give two calls, each with [11, 12].
            foreach (var appId in appsIds)
            {
                await _filterService.RemoveFiltersAsync(appId, fieldsIds);
            }

            // The success audit is written before the storage and database removal, so it is
            // recorded even if a later step throws.
            if (needAudit)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Remove, "dataSet",
                    datasetName, etlTableId, "Success", "Dataset was deleted");
            }

            // Schedulers match on EtlTableId equal to the data set id; RemoveRange only marks
            // them, and the final save deletes them.
            var affectedDataSetLoadSchedulers = await _db.DataSetLoadSchedulers
                .Where(scheduler => scheduler.EtlTableId == targetDataSet.Id)
                .ToArrayAsync(cToken);

            if (affectedDataSetLoadSchedulers.Length > 0)
            {
                _db.DataSetLoadSchedulers.RemoveRange(affectedDataSetLoadSchedulers);
            }

            var handler = _dataHandlersService.GetDefaultStorableHandler();

            // Any exception from deleting the warehouse storage is caught and ignored, so the
            // database removal below still runs.
            try
            {
                await handler.DeleteDataWarehouseEtlTableStorageAsync(targetDataSet, cToken);
            }
            catch (Exception)
            {
            }

            // Join and Union data sets are removed through the sub-dataset service by id; every
            // other type is removed from the context directly.
            switch (targetDataSet.Type)
            {
                case EtlTableType.Join or EtlTableType.Union:
                    await _subDatasetsService.RemoveSubDatasetAsync(targetDataSet.Id, cToken);
                    break;
                default:
                    _db.DataSets.Remove(targetDataSet);
                    break;
            }

            // This save commits the scheduler removals and, for non-Join/Union types, the DataSet
            // removal together.
            await _db.SaveChangesAsync(cToken);

            return OperationResult.Success();
        }

        /// <summary>
        /// Returns whether the desired name exists and, only when it does, a list of candidate
        /// titles; for a free name the title array stays null.
        /// </summary>
        public async Task<OperationResult<DataSetNamingResolutionDto>> FilterExistingOrGenerateAvailableDataSetTitleWordsAsync(string desiredName,  CancellationToken cToken)
        {
            try
            {
                // With generateSynonyms fixed to false the synonym block below never runs; the
                // digit and repetition limits shape the numbered series.
                const byte maxDigitsCountToAppendNumber = 0;
                const byte numbersArrayRepetitionCount = 10;
                const bool generateSynonyms = false;
                const int takeSynonyms = 2;
                string[] availableDataWordTitles = null;

                var exists = await _repository.ExistsByNameAsync(desiredName, cToken);

                if (exists)
                {
                    // The current user's name feeds the mask patterns; the unmasked result is used
                    // whatever TryUnmaskOriginalWord returns.
                    var userName = _usersService.GetCurrentUserName();
                    _wordAdvisor.TryUnmaskOriginalWord(
                        new(desiredName, WordMasksHelper.GetBaseRegexMasksPatterns(userName)),
                        out var unmaskedWord);

                    // Masks are rebuilt from the base word, and the base word plus these masks
                    // form the sources for numbered variants.
                    var generatedMasks = WordMasksHelper.GenerateBaseMasksByWord(unmaskedWord, userName);
                    
                    var sourceWithAdditionalNumbersOptions
                        = new SeriesOfWordsWithAdditionalNumbersOptionsDto(
                            [unmaskedWord, .. generatedMasks],
                            maxDigitsCountToAppendNumber,
                            numbersArrayRepetitionCount
                            );
                    IReadOnlyDictionary<string, bool> existsWordsSeries;
                    var series = _wordAdvisor.GenerateSeriesOfWordsWithAdditionalNumbers(
                        sourceWithAdditionalNumbersOptions);

                    // All generated words are flattened into one set so existence is checked in a
                    // single query, yielding a word-to-exists map.
                    existsWordsSeries = await _repository.ExistsByNamesAsync(series.SelectMany(c => c).ToHashSet(), cToken);

                    // Series and existence map are combined by the word advisor to produce the
                    // available titles.
                    availableDataWordTitles = _wordAdvisor.FilterAvailableWords(series,existsWordsSeries);

                    if (generateSynonyms) 
                    {
                        var seriesOfWordsWithSynonyms = _synonymGenerator.Generate(unmaskedWord);
                        existsWordsSeries = await _repository.ExistsByNamesAsync(
                            seriesOfWordsWithSynonyms, cToken);

                        // When enabled, at most two synonyms not already used as names are
                        // appended after the numbered titles.
                        var availableWordsSeries = existsWordsSeries
                            .Where(n => !n.Value)
                            .Select(n => n.Key).Take(takeSynonyms);
                        if (availableWordsSeries is not null && availableWordsSeries.Any())
                        {
                            var tempTitlesArray = new List<string>();
                            tempTitlesArray.AddRange(availableDataWordTitles);
                            tempTitlesArray.AddRange(availableWordsSeries);
                            availableDataWordTitles = tempTitlesArray.ToArray();
                        }
                    }
                }

                // The exists flag is returned alongside the titles so callers can tell a free name
                // from a taken one with suggestions.
                return OperationResult.Success(new DataSetNamingResolutionDto(exists, availableDataWordTitles));
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, is wrapped into an error result instead of
                // propagating.
                return OperationResult.Error<DataSetNamingResolutionDto>(ex);
            }
        }

        /// <summary>
        /// Collects the data set's id and name, its owner, and the resources connected to it for an
        /// admin view.
        /// </summary>
        public async Task<IOperationResult<AdminDataSetRelatedDto>> AdminGetDataSetRelatedInfoAsync(int dataSetId)
        {
            try
            {
                var dataSet = await _db.DataSets.FirstOrDefaultAsync(t => t.Id == dataSetId);
                // A missing data set is reported as an error carrying a NullReferenceException
                // rather than a not-found message.
                if (dataSet is null)
                    return OperationResult.Error<AdminDataSetRelatedDto>(new NullReferenceException());

                var user = await _db.Users.FirstOrDefaultAsync(t => t.Id == dataSet.UserId);
                // If the owner row is missing, the username becomes empty while the DTO still
                // carries dataSet.UserId.
                var username = user?.UserName ?? "";

                // Connected resources come from the access service keyed by the data set id.
                var connectedResources = await _metaSuitAccessService.GetConnectedResources(dataSetId);

                var dto = new AdminDataSetRelatedDto
                {
                    DataSet = new AdminDataSetDto
                    {
                        DataSetId = dataSet.Id,
                        DataSetName = dataSet.Name
                    },
                    User = new AdminExternalUserDto
                    {
                        Id = dataSet.UserId,
                        Username = username
                    },
                    ConnectedResources = connectedResources
                };

                return OperationResult.Success(dto);
            }
            catch (Exception ex)
            {
                // Failures from any of the three lookups are returned as an error result.
                return OperationResult.Error<AdminDataSetRelatedDto>(ex);
            }
        }
    }
}
