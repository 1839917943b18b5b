/*
 * Replaces one data set with another inside an application by moving every reference from the
 * current data set's fields to the target fields that share the same ColumnAlias. The public entry
 * runs a fixed sequence. First, calendars built on a current field are recreated against the
 * matching target field, and each old calendar is replaced recursively by the same routine. Then
 * model relationships, the application link, formula text, dashboard fields, sort formulas and
 * dimension filters are repointed. Relationships left pointing outside the application's data sets
 * are removed. All steps share one database context, so tracked edits are saved at the end of each
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Exceptions.Concrete.Calendar;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

/// <summary>
/// Base for data set replacers. Derived classes may override the calendar, field and
/// application-link steps, and can reach the context and expression service through the protected
/// fields.
/// </summary>
public abstract class DataSetReplacerBase : IDataSetReplaceable
{
    /// <summary>
    /// Application whose data set links, relationships, dashboards and filters are rewritten; its
    /// Id scopes every query below.
    /// </summary>
    private readonly Application _application;

    private readonly DataSet _currentDataSet;

    private readonly DataSet _targetDataSet;

    /// <summary>
    /// Passed as the creating user when replacement calendars are made.
    /// </summary>
    private readonly string _userId;

    /// <summary>
    /// Context shared by every step; entities loaded or updated here stay tracked until
    /// SaveChangesAsync runs.
    /// </summary>
    protected readonly ZaldeTecDatabaseContext _db;

    private readonly ICalendarDataSetsService _calendarDataSetsService;

    private readonly IDataSetsService _dataSetsService;
    protected readonly IModifyExpressionService _modifyExpressionService;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    private readonly IDimensionFilterService _dimensionFilterService;
    private readonly IUserSessionManager _userSessionManager;
    private readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;


    public DataSetReplacerBase(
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
        IUserSessionManager userSessionManager,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer)
    {
        ArgumentNullException.ThrowIfNull(application);
        ArgumentNullException.ThrowIfNull(currentDataSet);
        // Both Fields collections must be loaded, because every field match below is done in
        // memory by ColumnAlias.
        ArgumentNullException.ThrowIfNull(currentDataSet.Fields);
        ArgumentNullException.ThrowIfNull(targetDataSet);
        ArgumentNullException.ThrowIfNull(targetDataSet.Fields);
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
        _userSessionManager = userSessionManager;
        _dataSetLocalizer = dataSetLocalizer;
    }

    /// <summary>
    /// Clears the application's session only after the whole replacement succeeds; an exception
    /// skips the clearing.
    /// </summary>
    public async Task ReplaceDataSetAsync(CancellationToken cToken = default)
    {
        await ReplaceDataSetAsync(_currentDataSet, _targetDataSet, cToken);
        await _userSessionManager.ClearSessionAsync(_application.Id, cToken);
    }

    /// <summary>
    /// Also called recursively from UpdateCalendarsAsync with an old calendar as the current set
    /// and its freshly created copy as the target.
    /// </summary>
    private async Task ReplaceDataSetAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken = default)
    {
        // Parameters are loaded for the FieldId lookup in TryGetReplaceFieldForCalendar, and
        // Fields are loaded because each calendar becomes the current set in the recursive call.
        var allCalendars = await _db.ApplicationDataSets
            .Include(appDs => appDs.DataSet)
            .ThenInclude(ds => ds.Parameters)
            .Include(appDs => appDs.DataSet)
            .ThenInclude(ds => ds.Fields)
            .Where(appDs => appDs.DataSet.Type == EtlTableType.Calendar && appDs.ApplicationId == _application.Id)
            .Select(appDs => appDs.DataSet)
            .ToArrayAsync(cToken);
        await UpdateCalendarsAsync(allCalendars, currentDataset, targetDataset, cToken);

        var modelRelationships = await UpdateModelRelationshipsAsync(currentDataset, targetDataset, cToken);

        // Calendars are not relinked here; UpdateCalendarsAsync creates the new calendar
        // separately and deletes the old one.
        if (currentDataset.Type != EtlTableType.Calendar)
        {
            await UpdateApplicationDataSetAsync(currentDataset, targetDataset, cToken);
        }

        await UpdateByFieldsAsync(currentDataset, targetDataset, cToken);
        await UpdateSortFormulaDataSetNamesAsync(currentDataset, targetDataset, cToken);

        // This query reads the database, not the tracked link update, so the current id is still
        // stored there. It is filtered out and the target id is added to get the data set ids the
        // application will have after the swap.
        var dataSetsIds = await _db.ApplicationDataSets
            .Where(x => x.ApplicationId == _application.Id)
            .Select(x => x.DataSetId)
            .Where(x => x != currentDataset.Id)
            .ToListAsync(cToken);

        dataSetsIds.Add(targetDataset.Id);

        // Left as an unexecuted query; each Contains below runs it against the database.
        var dataSetFields = _db.DataSetFields
            .Where(x => dataSetsIds.Contains(x.EtlTableId))
            .Select(x => x.Id);

        // Drops any relationship with an end outside the post-swap data sets, for example one
        // still pointing at a current field that had no alias match in the target set.
        _db.RemoveRange(
            modelRelationships.Where(relationship =>
                !dataSetFields.Contains(relationship.LeftFieldId) ||
                !dataSetFields.Contains(relationship.RightFieldId)));

        // Maps current field id to target field id by equal ColumnAlias. For example, current
        // field 10 "Date" and target field 25 "Date" give {10: 25}. ToDictionary throws if one
        // current field matches two target fields with the same alias.
        var intersectionsFieldId = currentDataset.Fields
            .Join(
                targetDataset.Fields,
                field1 => field1.ColumnAlias,
                field2 => field2.ColumnAlias,
                (field1, field2) => new { field1 = field1.Id, field2 = field2.Id })
            .ToDictionary(key => key.field1, value => value.field2);

        if (intersectionsFieldId.Count > 0)
        {
            // Loads only the application's dimension filters that point at a current field with a
            // counterpart in the target set.
            var filterResult = await _dimensionFilterService.GetAllWhereAsync(
                new DimensionFiltersRepositoryModelFilter
                {
                    ApplicationId = _application.Id,
                    DataSetFieldId = new()
                    {
                        ContainsIn = intersectionsFieldId.Keys.ToArray(),
                    }
                },
                cToken);

            if (filterResult is { Count: > 0 })
            {
                foreach (var filter in filterResult)
                {
                    if (intersectionsFieldId.TryGetValue(filter.DataSetFieldId, out var dataSetFieldId))
                    {
                        // The with expression copies the filter with only DataSetFieldId changed,
                        // and that copy is passed to the update.
                        await _dimensionFilterService.UpdateDimensionFilterAsync(
                            filter with { DataSetFieldId = dataSetFieldId },
                            cToken);
                    }
                }
            }
        }

        await _db.SaveChangesAsync(cToken);
    }

    /// <summary>
    /// Renames the data set inside formulas of measures used by dashboard sorts whose expression
    /// has no field references. It stops when either name is empty or both are equal under ordinal
    /// comparison.
    /// </summary>
    private async Task UpdateSortFormulaDataSetNamesAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        if (string.IsNullOrEmpty(currentDataset.Name)
            || string.IsNullOrEmpty(targetDataset.Name)
            || string.Equals(currentDataset.Name, targetDataset.Name, StringComparison.Ordinal))
        {
            return;
        }

        // Distinct keeps an expression shared by several sorts from being rewritten more than
        // once.
        var expressions = await _db.DashboardItemSorts
            .Where(sort => sort.DashboardItemField.DashboardItem.Dashboard.ApplicationId == _application.Id)
            .Where(sort => sort.DashboardItemField.DashboardItemMeasure != null
                           && sort.DashboardItemField.DashboardItemMeasure.Expression != null
                           && !sort.DashboardItemField.DashboardItemMeasure.Expression.FieldReferences.Any())
            .Select(sort => sort.DashboardItemField.DashboardItemMeasure.Expression)
            .Distinct()
            .ToListAsync(cToken);

        // Passed by ref so the helper can fill them and reuse them across loop iterations, one for
        // SQL mode and one for the other mode.
        INameReplacerInFormulaAbstractFactory? sqlFormulaFactory = null;
        INameReplacerInFormulaAbstractFactory? formulaFactory = null;

        foreach (var expression in expressions.Where(expression => !string.IsNullOrEmpty(expression.FormulaText)))
        {
            var nameReplacerInFormula = NameReplacerInFormulaFactoryHelper.ResolveFactoryBySqlMode(
                expression.IsSqlMode,
                ref sqlFormulaFactory,
                ref formulaFactory)
                .CreateDataSetNameReplacer(expression.FormulaText);

            nameReplacerInFormula.ReplaceNameInFormula(currentDataset.Name, targetDataset.Name);
            // Only the tracked entity changes here; the new text is saved by the SaveChangesAsync
            // that ends ReplaceDataSetAsync.
            expression.FormulaText = nameReplacerInFormula.Formula;
        }
    }

    protected virtual async Task UpdateCalendarsAsync(IEnumerable<DataSet> calendars, DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        // Lazily projected display names of the application's calendars, used so each copy gets a
        // name distinct from the existing ones.
        var calendarsName = calendars.Select(NamingHelper.GetDataSetDisplayName);

        foreach (var calendar in calendars)
        {
            if (!TryGetReplaceFieldForCalendar(calendar, currentDataset, targetDataset, out var replaceField))
            {
                continue;
            }

            var calendarName = NamingHelper.GetNameToCopy(NamingHelper.GetDataSetDisplayName(calendar), calendarsName);
            // The non-null assertion holds because TryGetReplaceFieldForCalendar returned true.
            var newCalendar = await CreateCalendarAsync(_application, calendarName, replaceField!.Id, cToken);

            try
            {
                // Moves all references from the old calendar to the new one before the old
                // calendar is deleted.
                await ReplaceDataSetAsync(calendar, newCalendar, cToken);
            }
            catch (Exception exception)
            {
                throw new ReplaceCalendarException(_dataSetLocalizer["ReplaceCalendarError", exception.Message], exception);
            }

            try
            {
                await _dataSetsService.DeleteDataSetAsync(calendar.Id, needAudit: true, cToken);
                // The copy had a temporary name while both calendars existed. It takes over the
                // old calendar's name after the deletion, so formulas that refer to that name keep
                // resolving.
                newCalendar.Name = calendar.Name;
                _db.Update(newCalendar);
            }
            catch (Exception exception)
            {
                throw new DeleteCalendarException(_dataSetLocalizer["DeleteCalendarError", exception.Message], exception);
            }
        }
    }

    /// <summary>
    /// Succeeds only when the calendar's FieldId parameter names a field of the current set and the
    /// target set has a field with the same alias whose type is Date or DateTime.
    /// </summary>
    protected bool TryGetReplaceFieldForCalendar(DataSet calendar, DataSet currentDataset, DataSet targetDataset, out DataSetField? replaceField)
    {
        replaceField = null;
        // The match is ordinal, so the parameter must be named exactly FieldId.
        var currentParameter = calendar.Parameters.Find(x => x.Name.Equals("FieldId", StringComparison.Ordinal));
        if (currentParameter != null)
        {
            // A null value converts to 0, and non-numeric text throws. If no current field has
            // that id, currentField is null and no target field can match.
            var currentFieldId = Convert.ToInt32(currentParameter.Value);
            var currentField = currentDataset.Fields.Find(field => field.Id == currentFieldId);
            replaceField = targetDataset.Fields.Find(field =>
                field.ColumnAlias.Equals(currentField?.ColumnAlias, StringComparison.Ordinal)
                && field.DataType is DataSetFieldDataType.Date or DataSetFieldDataType.DateTime);
        }

        return replaceField != null;
    }

    /// <summary>
    /// Creates a calendar of type Field over the given field. The view model carries the
    /// application's ExternalId, while the full calendar name is built from its internal Id.
    /// </summary>
    private async Task<DataSet> CreateCalendarAsync(Application application, string calendarName, int fieldId, CancellationToken cToken = default)
    {
        try
        {
            var createCalendarModel = new CalendarViewModel
            {
                ApplicationId = application.ExternalId,
                Name = calendarName,
                Type = "Field",
                FieldId = fieldId
            };

            var fullCalendarName = NamingHelper.GetFullCalendarName(application.Id, createCalendarModel.Name);

            return await _calendarDataSetsService.CreateCalendarAsync(createCalendarModel, fullCalendarName, _userId, cToken);
        }
        catch (Exception exception)
        {
            // Any failure, including one from the calendar service, is wrapped with a localized
            // message that includes the inner message.
            throw new CreateCalendarException(_dataSetLocalizer["CreateCalendarError", exception.Message], exception);
        }
    }

    /// <summary>
    /// Repoints the relationship ends that hit a current field to the target field with the same
    /// alias. It returns every relationship of the application so the caller can drop those still
    /// pointing outside its data sets.
    /// </summary>
    private async Task<ModelRelationshipBase[]> UpdateModelRelationshipsAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        var relationships = await _db.ModelRelationshipsBase
            .Include(x => x.LeftField)
            .Include(x => x.RightField)
            .Where(w => w.ApplicationId == _application.Id)
            .ToArrayAsync(cToken);

        foreach (var relationship in relationships)
        {
            foreach (var field in currentDataset.Fields)
            {
                var fieldIntersection = targetDataset.Fields.Find(targetField => targetField.ColumnAlias.Equals(field.ColumnAlias, StringComparison.Ordinal));

                if (fieldIntersection != null)
                {
                    // The else branch means a relationship whose two ends are the same field only
                    // has its left end moved.
                    if (relationship.LeftField.Equals(field))
                    {
                        relationship.LeftField = fieldIntersection;
                        relationship.LeftFieldId = fieldIntersection.Id;
                    }
                    else if (relationship.RightField.Equals(field))
                    {
                        relationship.RightField = fieldIntersection;
                        relationship.RightFieldId = fieldIntersection.Id;
                    }
                }
            }

            // Every relationship is marked updated, whether or not any end changed.
            _db.Update(relationship);
        }

        return relationships;
    }

    /// <summary>
    /// For each target field with a same-alias field in the current set, it rewrites expression
    /// formula text and then moves dashboard item fields from the old field id to the new one. It
    /// stops at the first failed operation.
    /// </summary>
    protected virtual async Task UpdateByFieldsAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        foreach (var newField in targetDataset.Fields)
        {
            var oldField = currentDataset.Fields.Find(field => field.ColumnAlias.Equals(newField.ColumnAlias, StringComparison.Ordinal));
            if (oldField != null)
            {
                var updateFormulaTextInExpressions = await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(
                    oldField.ColumnAlias,
                    newField.ColumnAlias,
                    currentDataset.Name,
                    targetDataset.Name,
                    oldField.Id,
                    _application.Id,
                    cToken);

                if (updateFormulaTextInExpressions.Status == StatusOperation.Exception)
                {
                    // Rethrows the operation's captured exception, or a generic one when none was
                    // recorded.
                    throw updateFormulaTextInExpressions.Exception ?? new Exception("An error occurred when update formula text in expressions.");
                }

                var updateDataSetFieldId = await _dashboardItemFieldService.UpdateDataSetFieldIdAsync(oldField.Id, newField.Id, _application.Id, cToken);
                if (updateDataSetFieldId.Status == StatusOperation.Exception)
                {
                    throw updateDataSetFieldId.Exception ?? new Exception("An error occurred when update formula text in expressions.");
                }
            }
        }
    }

    protected virtual async Task<ApplicationDataSet> UpdateApplicationDataSetAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        // The application must already link the current data set; otherwise an
        // InvalidOperationException names both ids.
        var ad = await _db.ApplicationDataSets
                     .FirstOrDefaultAsync(appDs =>
                             appDs.ApplicationId == _application.Id && appDs.DataSetId == currentDataset.Id,
                         cToken)
                 ?? throw new InvalidOperationException($"Not found relationship data set (" +
                                                        $"id: {currentDataset.Id}" +
                                                        $") to application (" +
                                                        $"id: {_application.ExternalId}" +
                                                        $").");

        // Repoints the existing link row instead of adding a new one, so the application keeps one
        // link for the swapped data set.
        ad.DataSet = targetDataset;
        ad.DataSetId = targetDataset.Id;
        _db.Update(ad);

        return ad;
    }
}
