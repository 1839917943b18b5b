/*
 * Builds a paged list of data sets prepared for replacement in a model. The data sets query is
 * narrowed by the existing-model id rule, searched by name, limited to readable data sets and then
 * paged. Separately, the subclass's base query yields the ids of possible data sets, and each page
 * item is mapped with that id list. Subclasses supply only the base query, and the constructor's
 * inputs are read again on each call.
 */
using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public abstract class StrategyForGettingDataSetsForReplaceBase : IStrategyForGettingDataSetsForReplace
{
    protected readonly ZaldeTecDatabaseContext _db;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IEnumerable<int> _existingDataSetsInModel;
    private readonly IQueryPaging? _paging;
    private readonly IQuerySearchFilter<DataSet>? _searchFilter;

    protected abstract IQueryable<DataSet> CreateBaseQueryForDataSetsGetting();

    protected StrategyForGettingDataSetsForReplaceBase(
        ZaldeTecDatabaseContext db,
        IAccessCheckerFacade accessCheckerFacade,
        IEnumerable<int> existingDataSetsInModel,
        IQueryPaging? paging = null,
        IQuerySearchFilter? searchFilter = null)
    {
        _db = db;
        _accessCheckerFacade = accessCheckerFacade;
        _existingDataSetsInModel = existingDataSetsInModel;
        _paging = paging;
        // Only the caller's search text is kept, rewrapped as a DataSet filter so the search looks
        // at Name alone.
        _searchFilter = searchFilter is not null ? new DataSetSearchFilter(searchFilter.SearchText) : null;
    }

    public async Task<PagedList<DataSetForReplace>> GetDataSetsForReplaceInModelAsync(CancellationToken cToken = default)
    {
        var dataSetsInModelQuery = _db.DataSets
            .AsNoTracking()
            .Include(x => x.Fields)
            .Where(DataSetsConditionsHelper.IsDatasetForReplaced(_existingDataSetsInModel))
            .ApplySearchFilter(_searchFilter, true);

        // The access filter is added before paging, so each page holds only data sets that pass
        // the read check.
        dataSetsInModelQuery = await _accessCheckerFacade.AddAccessFilterAsync(dataSetsInModelQuery, AllowOperationType.Read, null, cToken);

        PagedList<DataSet> dataSets = await dataSetsInModelQuery.ToPagedListAsync(_paging, cToken);

        // This id list is neither paged nor access-filtered and loads every id the subclass
        // yields; it is awaited after the page query because one context cannot run both at once.
        List<int> selectPossibleDataSets = await CreateBaseQueryForDataSetsGetting().AsNoTracking()
            .Select(s => s.Id)
            .ToListAsync(cToken);

        // Map converts the items while keeping the page data, passing the same id list to every
        // item's mapping.
        return dataSets.Map(x => x.MapToDataSetForReplace(selectPossibleDataSets));
    }

    /// <summary>
    /// A value-type filter whose single searchable property is Name.
    /// </summary>
    private readonly record struct DataSetSearchFilter(string SearchText) : IQuerySearchFilter<DataSet>
    {
        public IEnumerable<Expression<Func<DataSet, string?>>> GetSearchProperties()
        {
            return this.Props(x => x.Name);
        }
    }
}
