/*
 * Swaps one data set of an application for another and moves everything that pointed at the old
 * data set's fields onto the new one, matching old and new fields by ColumnAlias. The public
 * ReplaceDataSetAsync runs the private overload on the pair given to the constructor. That
 * overload first recreates each calendar data set built on an old field against the matching date
 * or timestamp field of the new set, replacing it by calling itself recursively and then deleting
 * the old calendar. It then remaps model relationships, the application link, formulas and
 * dashboard item fields (through UpdateByFieldsAsync), dimension filters and bookmark filters, and
 * saves the context's tracked changes at the end.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete.Calendar;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

/// <summary>
/// Holds one replacement job: the application, the data set pair and the user are fixed at
/// construction, while recursive calls for calendars pass their own pair as arguments.
/// </summary>
public class DataSetReplacer : IDataSetReplaceable
{
    private readonly Application _application;
    private readonly DataSet _currentDataSet;
    private readonly DataSet _targetDataSet;
    private readonly string _userId;

    private readonly ZaldeTecDatabaseContext _db;
    private readonly ICalendarDataSetsService _calendarDataSetsService;
    private readonly IDataSetsService _dataSetsService;
    protected readonly IModifyExpressionService _modifyExpressionService;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IDimensionFilterService _dimensionFilterService;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;

    public DataSetReplacer(
        Application application,
        DataSet currentDataSet,
        DataSet targetDataSet,
        string userId,
        ZaldeTecDatabaseContext db,
        ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IDimensionFilterService dimensionFilterService,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(currentDataSet);
        // Both field lists are searched with Find throughout, so a null list is rejected here
        // rather than failing partway through a replacement.
        ArgumentNullException.ThrowIfNull(currentDataSet.Fields, nameof(currentDataSet.Fields));
        ArgumentNullException.ThrowIfNull(targetDataSet);
        ArgumentNullException.ThrowIfNull(targetDataSet.Fields, nameof(targetDataSet.Fields));
        // The user id is used only when new calendars are created.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        _application = application;
        _currentDataSet = currentDataSet;
        _targetDataSet = targetDataSet;
        _userId = userId;

        _db = db;
        _calendarDataSetsService = calendarDataSetsService;
        _dataSetsService = dataSetsService;
        _modifyExpressionService = modifyExpressionService;
        _dashboardItemFieldService = dashboardItemFieldService;
        _dimensionFilterService = dimensionFilterService;
        _dataSetLocalizer = dataSetLocalizer;
    }

    public Task ReplaceDataSetAsync(CancellationToken cToken = default)
        => ReplaceDataSetAsync(_currentDataSet, _targetDataSet, cToken);

    private async Task ReplaceDataSetAsync(DataSet currentDataset, DataSet targetDataset,
        CancellationToken cToken = default)
    {
        var application = _application;

        var currentDatasetFieldsIds = new List<int>();
        // Ids of the old fields, used to pick out the calendars that were generated from one of
        // them.
        currentDatasetFieldsIds.AddRange(currentDataset.Fields.Select(field => field.Id));

        // Loads every calendar data set of the application with its parameters and fields, so the
        // FieldId filter below runs in memory.
        var dataSets = await _db.ApplicationDataSets
            .Include(appDs => appDs.DataSet).ThenInclude(ds => ds.Parameters)
            .Include(appDs => appDs.DataSet).ThenInclude(ds => ds.Fields)
            .Where(appDs => appDs.DataSet.Type == EtlTableType.Calendar && appDs.ApplicationId == application.Id)
            .Select(appDs => appDs.DataSet)
            .ToListAsync(cToken);

        dataSets = dataSets.Where(fieldId =>
        {
            // A calendar's source field comes from its FieldId parameter; a missing parameter
            // converts to 0, so such a calendar is kept only if an old field has id 0. For
            // example, FieldId "42" is kept when the old set has field 42.
            var fieldParameter = fieldId.Parameters.Find(parameter => parameter.Name.Equals("FieldId"));
            return currentDatasetFieldsIds.Contains(Convert.ToInt32(fieldParameter?.Value));
        }).ToList();

        // Display names of the matched calendars, passed with each calendar's own display name to
        // NamingHelper.GetNameToCopy to derive the name of its replacement.
        var dataSetDisplayNames = dataSets.Select(NamingHelper.GetDataSetDisplayName);

        foreach (var dataSetCalendar in dataSets)
        {
            var currentFieldParameter = dataSetCalendar.Parameters
                .Find(parameter => parameter.Name.Equals("FieldId"));

            var currentFieldId = Convert.ToInt32(currentFieldParameter?.Value);
            var currentField = currentDataset.Fields.Find(field => field.Id == currentFieldId);

            // The new source field is the target field with the same alias, and only a Timestamp
            // or Date one. For example, old field 42 with alias OrderDate and a new Date field 77
            // with alias OrderDate gives a calendar on field 77. If the old field was not found,
            // the alias is null, nothing matches, and that calendar is neither recreated nor
            // deleted.
            var field = targetDataset.Fields.Find(
                field =>
                    field.ColumnAlias.Equals(currentField?.ColumnAlias)
                    && field.DataType is DataSetFieldDataType.Timestamp or DataSetFieldDataType.Date);

            if (field != null)
            {
                var nameToReplace = NamingHelper.GetNameToCopy(NamingHelper.GetDataSetDisplayName(dataSetCalendar),
                    dataSetDisplayNames);
                var targetDataSetCalendar =
                    await CreateCalendarAsync(application, nameToReplace, field.Id, cToken);

                try
                {
                    // Recursing moves everything that referenced the old calendar's fields onto
                    // the new calendar, and saves the context, before the old calendar is deleted.
                    await ReplaceDataSetAsync(dataSetCalendar, targetDataSetCalendar, cToken);
                }
                catch (Exception ex)
                {
                    // Each stage wraps its failure in its own exception with a localized message
                    // that carries the inner message, so callers can tell which stage failed.
                    throw new ReplaceCalendarException(_dataSetLocalizer["ReplaceCalendarError", ex.Message], ex);
                }

                try
                {
                    await _dataSetsService.DeleteDataSetAsync(dataSetCalendar.Id, true, cToken);

                    // The new calendar was created under the copy name and takes over the original
                    // name only after the old calendar is deleted; the rename is written by the
                    // final save.
                    targetDataSetCalendar.Name = dataSetCalendar.Name;
                    _db.Update(targetDataSetCalendar);
                }
                catch (Exception ex)
                {
                    throw new DeleteCalendarException(_dataSetLocalizer["DeleteCalendarError", ex.Message], ex);
                }
            }
        }

        // Relationships are loaded with both field entities because UpdateModelRelationships
        // compares field entities, not ids.
        var modelRelationships = await _db.ModelRelationshipsBase
            .Include(x => x.LeftField)
            .Include(x => x.RightField)
            .Where(w => w.ApplicationId == application.Id)
            .ToListAsync(cToken);
        
        UpdateModelRelationships(modelRelationships, currentDataset, targetDataset);

        // A calendar is not relinked here; for a calendar the caller deletes the old one after
        // this call returns. FirstAsync throws if the old data set is not linked to the
        // application.
        if (currentDataset.Type != EtlTableType.Calendar)
        {
            var applicationDataSet = await _db.ApplicationDataSets
                .Include(appDs => appDs.Application).ThenInclude(application => application.Dashboards)
                .ThenInclude(dashboard => dashboard.Items)
                .FirstAsync(appDs => appDs.ApplicationId == application.Id
                                     && appDs.DataSetId == currentDataset.Id, cToken);

            applicationDataSet.DataSet = targetDataset;
            applicationDataSet.DataSetId = targetDataset.Id;
        }

        await UpdateByFieldsAsync(currentDataset, targetDataset, cToken);

        // The relink above is not saved yet, so this query may still return the old data set; it
        // is dropped and the new one added so the ids match the state after the save.
        var dataSetsIds = await _db.ApplicationDataSets
            .Where(x => x.ApplicationId == application.Id)
            .Select(x => x.DataSetId)
            .Where(x => x != currentDataset.Id)
            .ToListAsync(cToken);

        dataSetsIds.Add(targetDataset.Id);

        // Deferred query: each Contains in the removal below runs it against the database.
        var dataSetFields = _db.DataSetFields
            .Where(x => dataSetsIds.Contains(x.EtlTableId))
            .Select(x => x.Id);

        // Removes relationships with either end outside the application's data sets, such as one
        // still on an old field that had no same-alias new field.
        _db.RemoveRange(modelRelationships.Where(relationship =>
            !dataSetFields.Contains(relationship.LeftFieldId) ||
            !dataSetFields.Contains(relationship.RightFieldId)));

        // Old-to-new id pairs for fields sharing an alias; an old field with several same-alias
        // new fields yields several pairs, and the lookup below takes the first.
        var fieldIdsForDashboardItemField = 
            (from field1 in currentDataset.Fields 
            join field2 in targetDataset.Fields on field1.ColumnAlias equals field2.ColumnAlias
            select new
            {
                fromFieldId = field1.Id,
                toFieldId = field2.Id
            }).ToList();
        //Update dimension filters...
        var dimensionFiltersRepositoryModels = await _dimensionFilterService.GetAllWhereAsync(
            new DimensionFiltersRepositoryModelFilter() 
            {
                DataSetFieldId = new PropertyFilter<int>
                {
                    ContainsIn = fieldIdsForDashboardItemField.Select(s => s.fromFieldId).ToArray()
                }
            },
            cToken
        );
        
        // The pattern also skips a null Result.
        if (dimensionFiltersRepositoryModels.Result is { Count: > 0 })
        {
            foreach (var item in dimensionFiltersRepositoryModels.Result)
            {
                // Each filter was selected by its DataSetFieldId being one of the fromFieldId
                // values, so its pair is found; the record is passed as a copy carrying the new
                // field id.
                var fromAndToFieldIdPair = fieldIdsForDashboardItemField.First(f => f.fromFieldId == item.DataSetFieldId);
                await _dimensionFilterService.UpdateDimensionFilterAsync(
                    item with { DataSetFieldId = fromAndToFieldIdPair.toFieldId },
                    cToken
                );
            }
        }

        // Filters of every bookmark in the application, with their field loaded so its alias can
        // be read.
        var filterBookmarkFilters = await _db.FilterBookmarks
            .Where(filterBookmark => filterBookmark.ApplicationId == application.Id)
            .SelectMany(bookmark => bookmark.Filters.Select(filterLink => filterLink.Filter))
            .Include(dimensionFilter => dimensionFilter.DataSetField)
            .ToArrayAsync(cToken);

        foreach (var filter in filterBookmarkFilters)
        {
            // First throws when the target set has no field with this filter's alias.
            var fieldWithSameColumnAlias = targetDataset.Fields.First(
                field => field.ColumnAlias.Equals(filter.DataSetField.ColumnAlias));

            filter.DataSetFieldId = fieldWithSameColumnAlias.Id;
            _db.Update(filter);
        }

        // One save commits the relationship, link, removal, rename and bookmark changes tracked on
        // the context above.
        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// For each new field with a same-alias old field, rewrites formula text that refers to the old
    /// field and data set names, then moves dashboard item fields from the old field id to the new
    /// one. The first Error status throws the result's exception, or a generic one when none is
    /// set. Virtual, so a derived replacer can change this step.
    /// </summary>
    protected virtual async Task UpdateByFieldsAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        foreach (var newField in targetDataset.Fields)
        {
            var oldField = currentDataset.Fields.Find((field) => field.ColumnAlias.Equals(newField.ColumnAlias));
            if (oldField != null)
            {
                var replaceFormulaResult = await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(
                    oldField.ColumnAlias,
                    newField.ColumnAlias,
                    currentDataset.Name,
                    targetDataset.Name,
                    oldField.Id,
                    _application.Id,
                    cToken
                );

                if (replaceFormulaResult.Status == StatusOperation.Error)
                {
                    throw replaceFormulaResult.Exception ??
                        new Exception("An error occurred when update formula text in expressions.");
                }

                var dashboardItemFieldIdResult = await _dashboardItemFieldService.UpdateDataSetFieldIdAsync(
                    oldField.Id,
                    newField.Id,
                    _application.Id,
                    cToken
                );

                if (dashboardItemFieldIdResult.Status == StatusOperation.Error)
                {
                    throw dashboardItemFieldIdResult.Exception ??
                        new Exception("An error occurred when update formula text in expressions.");
                }
            }
        }
    }

    /// <summary>
    /// Builds a field-based calendar on the given new field; the view model takes the application's
    /// ExternalId while the full calendar name is derived from its internal Id. Any failure is
    /// wrapped in CreateCalendarException.
    /// </summary>
    private async Task<DataSet> CreateCalendarAsync(Application application, string calendarName, int fieldId,
        CancellationToken cToken = default)
    {
        try
        {
            var calendarViewModel = new CalendarViewModel
            {
                ApplicationId = application.ExternalId,
                Name = calendarName,
                Type = "Field",
                FieldId = fieldId,
            };

            var fullCalendarName = NamingHelper.GetFullCalendarName(application.Id, calendarViewModel.Name);
            var dataseCalendar =
                await _calendarDataSetsService.CreateCalendarAsync(calendarViewModel, fullCalendarName, _userId,
                    cToken);

            return dataseCalendar;
        }
        catch (Exception ex)
        {
            throw new CreateCalendarException(_dataSetLocalizer["CreateCalendarError", ex.Message], ex);
        }
    }

    /// <summary>
    /// For each relationship, a side equal to an old field that has a same-alias new field is
    /// pointed at that new field, both navigation and id; unmatched sides are left for the removal
    /// step. Every relationship is marked updated, changed or not.
    /// </summary>
    private void UpdateModelRelationships(List<ModelRelationshipBase> modelRelationships, DataSet currentDataset,
        DataSet targetDataset)
    {
        foreach (var modelRelationship in modelRelationships)
        {
            foreach (var fields in currentDataset.Fields)
            {
                var field = targetDataset.Fields.Find(field => field.ColumnAlias.Equals(fields.ColumnAlias));
                if (field != null)
                {
                    if (modelRelationship.LeftField.Equals(fields))
                    {
                        modelRelationship.LeftField = field;
                        modelRelationship.LeftFieldId = field.Id;
                    }
                    else if (modelRelationship.RightField.Equals(fields))
                    {
                        modelRelationship.RightField = field;
                        modelRelationship.RightFieldId = field.Id;
                    }
                }
            }

            this._db.Update(modelRelationship);
        }
    }
}
