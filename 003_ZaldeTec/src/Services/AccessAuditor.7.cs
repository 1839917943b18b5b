/*
 * Turns resource queries into access values, each wrapped in the checker's modifiers. Applications
 * are first projected into a model type, other entities go straight to the checker facade, and
 * both results are mapped with CreateResourceValue. For a typed checker, the query is
 * name-filtered and given includes before it runs, then mapped with CreateAccessToValue.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities;
using static ZaldeTec.DTOs.RulesDTOs.RulesAuditDto;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.DTOs.RulesDTOs;

namespace ZaldeTec.Services;

public sealed partial class AccessAuditor: IAccessAuditor
{
	private async Task<IEnumerable<Modifiers<ResourceValue>>> GetApplicationWithGroupValues(
		IQueryable<Application> resources,
		IAccessCheckerFacade localChecker,
		CancellationToken cToken)
	{
		// Each application becomes a ModelApplication inside the query, so the checker receives
		// the model type rather than the entity. The projection stays deferred until the checker
		// enumerates it.
		var models = resources.Select(app=>
			new ModelApplication
			{
				Id = app.Id,
				ExternalId = app.ExternalId,
				Name = app.Name,
				Description = app.Description,
				DirectoryId = app.DirectoryId,
				Directory = app.Directory,
				OwnerId = app.OwnerId,
				Owner = app.Owner,
				DatasourceId = app.DatasourceId,
				DateCreated = app.DateCreated,
				DateModified = app.DateModified,
				DatePublished = app.DatePublished,
				CreatedBy = app.CreatedBy,
				ModifiedBy = app.ModifiedBy
			}
		);
		var values = await localChecker.
				WithModifiers<ModelApplication, int>(models, cToken);
		return values.Select(m=> m.Map(CreateResourceValue));
	}
	private async Task<IEnumerable<Modifiers<ResourceValue>>> GetValues<T>(
		IQueryable<T> resources,
		IAccessCheckerFacade localChecker,
		CancellationToken cToken
	)
		where T : class, IEntity<int>
	{
		var values = await localChecker.WithModifiers<T, int>(
				resources,
				cToken
			);
		return values.Select(m=>m.Map(CreateResourceValue));
	}

	private async Task<Modifiers<ResourceValue>[]> GetValuesForResource<T, TId>(
		IQueryable<T> query,
		StringFilter? nameFilter,
		IAccessChecker<T,TId> checker)
		where T : class, IEntity<TId>, IResource<int>
	{
		// Filters by name through the shared IResource<int> shape, then casts back to T so later
		// steps keep the concrete type.
		query = query.ApplyFilter<IResource<int>>(new IdNameFilter
		{
			Name = nameFilter
		}).Cast<T>();
		// Includes are added after filtering, before the checker runs the query.
		query = _includeService.AddNecessaryIncludes(query);
		var values = await checker.WithModifiersAsync(query);

		return values.ToArray().Select(CreateAccessToValue<T, TId>).ToArray();
	} 
}
