/*
 * Adds display aliases to a warehouse schema tree and builds and validates incremental-load
 * contexts for scheduled data sets. FillAliasesForSchemaTreeAsync parses schema and table names,
 * loads matching data source and data set names in two queries, and then changes the tree in
 * place. It also strips temporary technical tables from each schema it handles.
 * ValidateIncrementalConfiguration picks a context type from the runtime type of the increment
 * settings and passes it to ValidateIncrementalCombiningContext. That method loads the increment
 * field and runs IncrementalFieldValidator on it. Both parts use the class's shared _db context,
 * and the second also uses _localizer.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.ApiControllers.Users;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.Validation;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Etl;
using ZaldeTec.ViewModels.Etl.DataSet;
using ZaldeTec.ViewModels.Etl.IncrementSettings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services
{
    public sealed partial class EtlService : IEtlService
    {
        /// <summary>
        /// Подставляет человекочитаемые имена схем (по источнику данных) и таблиц (по набору данных).
        /// Исключаются только технические временные таблицы. Схемы чужого UID лицензии пропускаются.
        /// </summary>
        public async Task FillAliasesForSchemaTreeAsync(
            List<DataSourceSchemaTreeViewModel> schemaTree,
            CancellationToken cToken)
        {
            // FirstAsync throws if no license config row exists, and only the first row's UID is
            // used.
            var licenseCfg = await _db.BILicenseConfigs.FirstAsync(cToken);
            // The prefix is the text before the first hyphen, lowercased; for example "Abc-123"
            // gives "abc".
            var licenseUidFirstPart = licenseCfg.LicenseUID.Split("-")[0].ToLower();

            // This sequence is deferred, and schema names that do not parse are dropped before
            // Distinct.
            var dataSourceIds = schemaTree
                .Select(s =>
                {
                    var parsed = DwhSchemaHelper.ParseSchemaNameOrDefault(s.Name);
                    if (parsed == null)
                        return (int?)null;
                    return parsed.Value.DataSourceId;
                })
                .Where(data => data != null)
                .Distinct();

            // The key includes this license's prefix, so a lookup with a parsed schema name
            // matches only when that name carries the same prefix tuple.
            var dsNameById = await _db.DataSources
                .Where(ds => dataSourceIds.Contains(ds.Id))
                .ToDictionaryAsync(ds => (licenseUidFirstPart, ds.Id), s => s.Name, cToken);

            // Table names from every schema are collected here, including those in schemas that
            // are skipped below.
            var dataSetIds = schemaTree
                .SelectMany(s => s.Tables)
                .Select(t => DwhSchemaHelper.ParseDataSetIdFromTableNameOrNull(t.Name))
                .Where(id => id != null)
                .Distinct();

            var dataSetsById = await _db.DataSets
                .Where(ds => dataSetIds.Contains(ds.Id))
                .Select(ds => new
                {
                    Id = ds.Id,
                    Name = ds.Name,
                    DatasourceName = ds.DataSource.Name
                })
                .ToDictionaryAsync(
                    ds => ds.Id,
                    s => (s.Name, s.DatasourceName),
                    cToken);

            foreach (var schema in schemaTree)
            {
                var parsed = DwhSchemaHelper.ParseSchemaNameOrDefault(schema.Name);
                // A schema with another license's prefix is left completely untouched: its alias,
                // tables and temporary tables stay as they were. A schema whose name does not
                // parse still goes through table filtering.
                if (parsed != null
                    && !string.Equals(
                        parsed.Value.LicensePrefix,
                        licenseUidFirstPart,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The alias is set only when a non-blank name is found. Otherwise any existing
                // alias is kept.
                if (parsed != null && dsNameById.TryGetValue(parsed.Value, out var sourceAlias)
                    && !string.IsNullOrWhiteSpace(sourceAlias))
                {
                    schema.Alias = sourceAlias;
                }

                // A new list is built so that tables can be dropped without changing schema.Tables
                // while it is being enumerated.
                var filteredTables = new List<SchemaTableViewModel>();
                foreach (var table in schema.Tables)
                {
                    if (DwhSchemaHelper.CheckIsTempTechTable(table.Name))
                    {
                        continue;
                    }

                    var dsId = DwhSchemaHelper.ParseDataSetIdFromTableNameOrNull(table.Name);
                    if (dsId != null)
                    {
                        // If the id parses but no data set row exists, the alias is reset to null
                        // rather than kept.
                        table.Alias = dataSetsById.TryGetValue(dsId.Value, out var found)
                            ? found.Name
                            : null;
                    }
                    else
                    {
                        // Tables without a data set id also get a null alias, so any earlier value
                        // is overwritten.
                        table.Alias = null;
                    }

                    filteredTables.Add(table);
                }

                schema.Tables = filteredTables;
            }
        }

        /// <summary>
        /// Валидация контекста инкрементальной конфигурации 
        /// </summary>
        public async Task<IOperationResult> ValidateIncrementalCombiningContext(
            IIncrementalCombineContext context,
            int etlTableId,
            IStringLocalizer<EtlApiController> localizer,
            CancellationToken cToken = default)
        {
            // FindAsync returns null when no field has this id, and that case is reported as a
            // localized error.
            var incrementField = await _db.DataSetFields.FindAsync(new object[] { context.IncrementalFieldId }, cancellationToken: cToken);
            if (incrementField == null)
                return OperationResult.Error(new Exception(localizer["IncrementalFieldNotFound"].Value));
            // This checks the stored field's table against the table id given by the caller. A
            // field that exists but belongs to another ETL table is rejected.
            if (incrementField.EtlTableId != etlTableId)
                return OperationResult.Error(new Exception(localizer["IncFieldNotRelated"].Value));
            // All validator error messages are joined with newlines into a single exception
            // message.
            var validationErrors = await new IncrementalFieldValidator().ValidateAsync(incrementField, cToken);
            if (!validationErrors.IsValid)
                return OperationResult.Error(new Exception(string.Join('\n', validationErrors.Errors)));
            return OperationResult.Success();
        }

        /// <summary>
        /// Создание и валидация контекста инкрементальной конфигурации 
        /// </summary>
        public async Task<IOperationResult<IIncrementalContext>> ValidateIncrementalConfiguration(DataSetSchedulerViewModel inputModel, CancellationToken cToken = default)
        {
            IIncrementalContext context;
            // Cases are tested in order, so a settings object that matches both patterns takes the
            // offset branch.
            switch (inputModel.DataSetSettings.IncrementSettings)
            {
                case IncrementSettingsWithFieldAndOffsetViewModel offset:
                    var contextWithOffset = new IncWithOffsetCombineContext(
                        sourceTableIdKey: inputModel.SourceTableIdKey,
                        incrementalFieldId: offset.IncrementalField.Id,
                        incrementalTableId: offset.IncrementalField.EtlTableId,
                        lowerOffsetTimeUnit: offset.LowerOffsetTimeUnit,
                        lowerOffsetValue: offset.LowerOffsetValue,
                        upperOffsetValue: offset.UpperOffsetValue,
                        upperOffsetTimeUnit: offset.UpperOffsetTimeUnit);

                    // The table id comes from the view model, so this compares what the client
                    // sent with the stored field row.
                    var validationResultWO = await ValidateIncrementalCombiningContext(
                        context: contextWithOffset,
                        etlTableId: offset.IncrementalField.EtlTableId,
                        localizer: _localizer,
                        cToken: cToken);
                    if (validationResultWO.IsError)
                        return OperationResult<IIncrementalContext>.Error(validationResultWO.Exception);
                    context = contextWithOffset;
                    break;

                case IncrementSettingsWithFieldViewModel nofset:
                    var contextNoOffset = new IncNoOffsetCombineContext(
                        sourceTableIdKey: inputModel.SourceTableIdKey,
                        incrementalFieldId: nofset.IncrementalField.Id,
                        incrementalTableId: nofset.IncrementalField.EtlTableId);

                    var validationResultNO = await ValidateIncrementalCombiningContext(
                        context: contextNoOffset,
                        etlTableId: nofset.IncrementalField.EtlTableId,
                        localizer: _localizer,
                        cToken: cToken);
                    if (validationResultNO.IsError)
                        return OperationResult<IIncrementalContext>.Error(validationResultNO.Exception);

                    context = contextNoOffset;
                    break;

                // Null or unrecognized settings produce a successful result with a null context.
                // Callers must therefore treat null as no incremental configuration.
                default:
                    context = null;
                    break;
            }
            return OperationResult<IIncrementalContext>.Success(context);
        }
    }
}
