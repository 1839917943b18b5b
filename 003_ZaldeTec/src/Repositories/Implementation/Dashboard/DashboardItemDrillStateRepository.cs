/*
 * Reads, adds and removes drill states for dashboard items through the EF Core context, converting
 * between entities and repository models with a mapper built once in the constructor. Reads
 * eager-load each state's field and that field's dimension, so the mapper can flatten the data set
 * field id, dashboard item id and title from those navigations. Create places the new state after
 * the existing states of the same dashboard item by giving it the next sort order, and reads
 * return states in that order. All three methods catch exceptions and return them as an
 * OperationResult error instead of throwing.
 */
using System.Linq.Expressions;

using AutoMapper;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

using Microsoft.EntityFrameworkCore;

using static ZaldeTec.Core.Extensions.QueryFilterExtension;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemDrillStateRepository : IDashboardItemDrillStateRepository
{
	private readonly ZaldeTecDatabaseContext                 _db;
	private readonly IMapper                              _localMapper;
	private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

	public DashboardItemDrillStateRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
	{
		_db          = db;
		_traceLogger = traceLogger;

		// The mapper belongs to this repository alone. The inbound map reads DashboardItemField
		// and its DashboardItemDimension, so the flattened members are filled only when a query
		// has loaded those navigations.
		MapperConfiguration config = new MapperConfiguration(cfg =>
		{
			cfg.CreateMap<DashboardItemDrillState, DrillStateRepositoryModel>()
				.ForMember(
					dest => dest.DashboardItemFieldId,
					opt => opt.MapFrom(src => src.DashboardItemFieldId))
				.ForPath(
					dest => dest.DataSetFieldId,
					opt => opt.MapFrom(src => src.DashboardItemField.DashboardItemDimension.DataSetFieldId))
				.ForPath(
					dest => dest.DashboardItemId,
					opt => opt.MapFrom(src => src.DashboardItemField.DashboardItemId))
				.ForPath(
					dest => dest.Title,
					opt => opt.MapFrom(src => src.DashboardItemField.Title));

			// OUTBOUND to DB
			cfg.CreateMap<DrillStateRepositoryModel, DashboardItemDrillState>()
				.ForMember(
					dest => dest.DashboardItemFieldId,
					opt => opt.MapFrom(src => src.DashboardItemFieldId))
				.ForMember(
					dest => dest.DashboardItemId,
					opt => opt.MapFrom(src => src.DashboardItemId));
		});

		_localMapper = config.CreateMapper();
	}

	/// <summary>
	/// Applies the filter to states joined with their field and dimension. An empty match returns
	/// NotFound rather than an empty success.
	/// </summary>
	public async Task<OperationResult<List<DrillStateRepositoryModel>>> GetAllWhereAsync(DrillStateRepositoryFilter filter, CancellationToken cToken = default)
	{
		using TraceEventsLogScope<TraceEventsLog> tScope = _traceLogger.DeriveTraceEventsLogScope("DashboardItemDrillStateRepository.GetAllWhereAsync");
		try
		{
			var result = await _db.DashboardItemDrillStates.AsNoTracking()
				.Include(i => i.DashboardItemField)
				.ThenInclude(ti => ti.DashboardItemDimension)
				.ApplyFilter(filter)
				.ToListAsync(cToken);

			if (result != null && result.Count == 0)
			{
				return (OperationResult<List<DrillStateRepositoryModel>>)OperationResult.NotFound();
			}

			// Sorting happens in memory after loading, so sort orders 2, 0, 1 come back as 0, 1,
			// 2.
			return OperationResult.Success(_localMapper.Map<List<DrillStateRepositoryModel>>(result.OrderBy(o => o.SortOrder)));
		}
		catch (Exception e)
		{
			return (OperationResult<List<DrillStateRepositoryModel>>)OperationResult.Error(e);
		}
	}

	public async Task<OperationResult<DrillStateRepositoryModel>> CreateAsync(DrillStateRepositoryModel entity, CancellationToken cToken = default)
	{
		try
		{
			// The new state goes after the existing states of its dashboard item. Existing orders
			// 0, 1 and 4 give the new state 5, and a dashboard item with no states starts at 0.
			var sortOrder = 0;

			var drillState = await _db.DashboardItemDrillStates.AsNoTracking().Where(w => w.DashboardItemId == entity.DashboardItemId).ToListAsync(cToken);

			if (drillState.Any())
			{
				sortOrder = drillState.Max(o => o.SortOrder) + 1;
			}

			var addEntity = _localMapper.Map<DashboardItemDrillState>(entity);

			// This is set after mapping, so any sort order the caller supplied is overwritten.
			addEntity.SortOrder = sortOrder;
			_db.DashboardItemDrillStates.Add(addEntity);
			await _db.SaveChangesAsync(cToken);
			// The model is mapped from the saved entity, which carries the generated Id. Its field
			// and dimension navigations were not loaded by this method.
			return OperationResult.Success(_localMapper.Map<DrillStateRepositoryModel>(addEntity));
		}
		catch (Exception e)
		{
			return (OperationResult<DrillStateRepositoryModel>)OperationResult.Error(e);
		}
	}

	public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
	{
		try
		{
			// The row is loaded with tracking so that Remove and SaveChangesAsync delete it. An
			// unknown id returns NotFound without saving.
			DashboardItemDrillState? dashboardItemDrillState = await _db.DashboardItemDrillStates.FirstOrDefaultAsync(f => f.Id == id, cToken);
			if (dashboardItemDrillState == null)
			{
				return OperationResult.NotFound();
			}

			_db.DashboardItemDrillStates.Remove(dashboardItemDrillState);
			await _db.SaveChangesAsync(cToken);
			return OperationResult.Success();
		}
		catch (Exception e)
		{
			return OperationResult.Error(e);
		}
	}
}

/// <summary>
/// Filters drill states by dashboard item. GetFilters binds the DashboardItemId property filter to
/// the entity's DashboardItemId column, and ApplyFilter uses those expressions.
/// </summary>
public sealed record DrillStateRepositoryFilter : IQueryFilter<DashboardItemDrillState>
{
	/// <filterType PropertyFilter Type="int" />
	/// <filterKey JsonName="dashboardItemId" Operators="EndsWith={}" />
	public PropertyFilter<int> DashboardItemId { get; set; } = null!;

	public IEnumerable<Expression<Func<DashboardItemDrillState, bool>>> GetFilters()
	{
		return this.Bind(bindings => { bindings.Add(DashboardItemId, x => x.DashboardItemId); });
	}
}
