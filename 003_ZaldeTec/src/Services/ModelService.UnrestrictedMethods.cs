/*
 * Moves one application onto the new query builder inside a serializable transaction. It validates
 * the id and loads the application, returning early if it is absent or already switched. It then
 * requires ClickHouse as the warehouse and refuses if any linked data set is direct. Otherwise it
 * deletes the application's raw model relationships, sets the flag, resets the model state, saves
 * and commits. Exceptions are logged, rolled back and returned as an error result, and the finally
 * block disposes the transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using DataSet = ZaldeTec.Database.Entities.DataSet;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;

namespace ZaldeTec.Services;

public sealed partial class ModelService
{
	public async Task<IOperationResult> SwitchToNewQueryBuilderAsync(int applicationId, CancellationToken cToken = default)
	{
		// Declared outside the try so catch and finally can reach it; it stays null until begun,
		// which the IfNotNull helpers accept.
		IDbContextTransaction? transaction = null;
		try
		{
			IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Undefined,"applicationId",$"{nameof(SwitchToNewQueryBuilderAsync)}");
			transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(IsolationLevel.Serializable, cToken);
			Application? application = await _db.Applications.FindAsync([applicationId], cToken);

			// This return and the ones below it leave without committing, and the finally block
			// still disposes the transaction.
			if(application is null)
				return OperationResult.NotFound(new ApplicationNotFoundException(applicationId));

			if(application.UsedNewQueryBuilder)
				return OperationResult.Success();

			// This is thrown rather than returned, so it passes through the catch: it is logged,
			// rolled back and returned as an error.
			if (!_databaseSettings.CheckCLickHouseIsDwh())
				throw new InvalidOperationException("New QueryBuilder is not supported in selected DWH type.");

			List<DataSet>? directDataSets = await _db.ApplicationDataSets.AsNoTracking().Include(x => x.DataSet)
				.Where(x => x.ApplicationId == applicationId)
				.Select(x => x.DataSet)
				.ToListAsync(cToken);

			// A single direct data set among those linked is enough to refuse the switch.
			if (directDataSets is { Count: > 0 } && directDataSets.Exists(x => x.IsDirect))
				return OperationResult.Error(new DirectDataSetException());

			ModelRelationshipRaw[] relationships = await _db.ModelRelationshipsRaw
				.Where(x => x.ApplicationId == applicationId)
				.ToArrayAsync(cToken);

			// Only marks the rows for deletion; the single SaveChangesAsync below writes this
			// together with the flag change.
			_db.ModelRelationshipsRaw.RemoveRange(relationships);

			application.UsedNewQueryBuilder = true;
			application.ModelState = ModelState.None;
			_db.Applications.Update(application);
			await _db.SaveChangesAsync(cToken);

			await transaction.CommitIfNotNullAsync(cToken);
			return OperationResult.Success();
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"An error occurred when switching to new QueryBuilder in application with id {{{nameof(applicationId)}}}.", applicationId);
			
			await transaction.RollbackIfNotNullAsync(cToken);

			return OperationResult.Error(e);
		}
		finally
		{
			await transaction.DisposeIfNotNullAsync();
		}
	}
}
