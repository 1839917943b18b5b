/*
 * Builds a page of data sets that could replace those in a model and marks which are selectable.
 * The data set query, with fields included, is filtered by IsDatasetForReplaced over the model's
 * existing ids, searched by name, narrowed to readable data sets by the access checker and then
 * paged. A second query takes the ids from the subclass's CreateBaseQueryForDataSetsGetting and
 * hands them to the mapper with each page item. Subclasses supply only that base query.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public abstract class StrategyForGettingDataSetsForReplaceBase(
    ZaldeTecDatabaseContext db,
    IAccessCheckerFacade accessCheckerFacade,
    IEnumerable<int> existingDataSetsInModel,
    IQueryPaging? paging = null,
    IQuerySearchFilter? searchFilter = null) : IStrategyForGettingDataSetsForReplace
{
    protected readonly ZaldeTecDatabaseContext _db = db;

    private readonly IAccessCheckerFacade _accessCheckerFacade = accessCheckerFacade;

    /// <inheritdoc />
    public async Task<PagedList<DataSetForReplace>> GetDataSetsForReplaceInModelAsync(
        CancellationToken cToken = default)
    {
        var queryable = _db.DataSets
            .AsNoTracking()
            .Include(x => x.Fields)
            .Where(DataSetsConditionsHelper.IsDatasetForReplaced(_existingDataSetsInModel))
                .ApplySearchFilter(_searchFilter);

        // The access filter is applied before paging, so page contents and totals count only data
        // sets the caller may read.
        queryable = await _accessCheckerFacade.AddAccessFilterAsync<DataSet, int>(queryable,
            AllowOperationType.Read,
            cToken);

        var dataSets = await queryable.ToPagedListAsync(
            _paging,
            cToken);

        // This query is neither paged nor access-filtered: it loads every id of the subclass's
        // base query, and the mapper receives that id list with each page item.
        var selectPossibleDataSets = await CreateBaseQueryForDataSetsGetting()
            .AsNoTracking()
            .Select(s => s.Id)
            .ToListAsync(
                cToken);

        return dataSets.Map(x => x.MapToDataSetForReplace(
            selectPossibleDataSets));
    }

    /// <summary>
    /// Converts the untyped search text into a typed DataSet filter; without a search filter this
    /// stays null.
    /// </summary>
    private readonly IQuerySearchFilter<DataSet>? _searchFilter =
        searchFilter is not null ?
        new DataSetSearchFilter(searchFilter.SearchText) :
        null;

    private readonly IEnumerable<int> _existingDataSetsInModel = existingDataSetsInModel;
    private readonly IQueryPaging? _paging = paging;

    protected abstract IQueryable<DataSet> CreateBaseQueryForDataSetsGetting();

    /// <summary>
    /// Only the Name property is searched; searching more columns means adding them to
    /// GetSearchProperties.
    /// </summary>
    private readonly record struct DataSetSearchFilter(string SearchText) : IQuerySearchFilter<DataSet>
    {
        /// <inheritdoc />
        public IEnumerable<Expression<Func<DataSet, string>>> GetSearchProperties() => this.Props(x => x.Name);
    }
}
