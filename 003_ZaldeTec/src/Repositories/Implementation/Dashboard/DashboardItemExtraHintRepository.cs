/*
 * Lists, updates, creates and deletes extra hints attached to dashboard item fields, copying
 * values by hand between DashboardItemExtraHint entities and ExtraHintRepositoryModel. The list
 * method returns plain results. The write methods wrap their outcome in OperationResult, returning
 * NotFound for an unknown id and turning exceptions into errors. ExtraHintRepositoryFilter can
 * narrow the list to a set of field ids.
 */
using System.Linq.Expressions;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class DashboardItemExtraHintRepository : IDashboardItemExtraHintRepository
{
	private readonly ZaldeTecDatabaseContext _db;

	public DashboardItemExtraHintRepository(ZaldeTecDatabaseContext db)
	{
		_db = db;
	}

	/// <summary>
	/// This method has no try/catch, so query exceptions reach the caller. An empty match yields an
	/// empty list, and the projection to models runs in memory after the rows load.
	/// </summary>
	public async Task<IReadOnlyList<ExtraHintRepositoryModel>> GetAllWhereAsync(ExtraHintRepositoryFilter filter, CancellationToken cToken = default)
	{
		return (await _db.DashboardItemExtraHints.AsNoTracking().ApplyFilter(filter).ToArrayAsync(cToken)).Select(s => new ExtraHintRepositoryModel
		{
			FieldId = s.DashboardItemFieldId,
			Key     = s.Key,
			Id      = s.Id,
			Order   = s.Order,
		}).ToList();
	}

	public async Task<OperationResult> UpdateAsync(int id, ExtraHintRepositoryModel entity, CancellationToken cToken = default)
	{
		try
		{
			// The row is loaded with tracking, so SaveChangesAsync detects the property changes
			// below without an explicit Update call.
			DashboardItemExtraHint? extraHistory = await _db.DashboardItemExtraHints.FirstOrDefaultAsync(f => f.Id == id, cToken);
			if (extraHistory == null)
			{
				return OperationResult.NotFound();
			}

			// All three values are overwritten. A new FieldId moves the hint to another field, and
			// the model's Id is not used.
			extraHistory.DashboardItemFieldId = entity.FieldId;
			extraHistory.Key                  = entity.Key;
			extraHistory.Order                = entity.Order;

			await _db.SaveChangesAsync(cToken);
			return OperationResult.Success();
		}
		catch (Exception e)
		{
			return OperationResult.Error(e);
		}
	}

	public async Task<OperationResult> CreateAsync(ExtraHintRepositoryModel extraHint, CancellationToken cToken)
	{
		try
		{
			// Order is stored exactly as given, with no automatic numbering. The generated Id is
			// not returned to the caller.
			var extraHintEntity = new DashboardItemExtraHint
			{
				DashboardItemFieldId = extraHint.FieldId,
				Key                  = extraHint.Key,
				Order                = extraHint.Order,
			};

			_db.DashboardItemExtraHints.Add(extraHintEntity);
			await _db.SaveChangesAsync(cToken);
			return OperationResult.Success();
		}
		catch (Exception e)
		{
			return OperationResult.Error(e);
		}
	}

	public async Task<OperationResult> DeleteAsync(int existingId, CancellationToken cToken)
	{
		try
		{
			DashboardItemExtraHint? extraHistory = await _db.DashboardItemExtraHints.FirstOrDefaultAsync(x => x.Id == existingId, cToken);
			if (extraHistory == null)
			{
				return OperationResult.NotFound();
			}

			_db.DashboardItemExtraHints.Remove(extraHistory);
			await _db.SaveChangesAsync(cToken);
			return OperationResult.Success();
		}
		catch (Exception e)
		{
			return OperationResult.Error(e);
		}
	}
}

public sealed record ExtraHintRepositoryFilter : IQueryFilter<DashboardItemExtraHint>
{
	/// <summary>
	/// Passing ids such as 3 and 7 builds a ContainsIn filter over them. Passing null leaves
	/// FieldId null.
	/// </summary>
	public ExtraHintRepositoryFilter(int[]? dashboardItemFieldIds = null)
	{
		FieldId = null;
		if (dashboardItemFieldIds != null)
		{
			FieldId = new PropertyFilter<int> { ContainsIn = dashboardItemFieldIds };
		}
	}

	/// <filterType PropertyFilter Type="int" />
	/// <filterKey JsonName="fieldId" Operators="EndsWith={}" />
	public PropertyFilter<int> FieldId { get; set; } = null!;

	/// <filterType PropertyFilter Type="int" />
	/// <filterKey JsonName="dashboardItemId" Operators="EndsWith={}" />
	public PropertyFilter<int> DashboardItemId { get; set; } = null!;

	/// <summary>
	/// Only FieldId is bound here, and it maps to the entity's DashboardItemFieldId column.
	/// </summary>
	public IEnumerable<Expression<Func<DashboardItemExtraHint, bool>>> GetFilters()
	{
		return this.Bind(bindings => { bindings.Add(FieldId, x => x.DashboardItemFieldId); });
	}
}
