/*
 * Reads, creates and updates user exploration rows through the EF Core context, converting between
 * database entities and repository models with UserExplorationMapper. Reads run untracked and map
 * results in memory, while writes save at once and return the saved entity mapped back to a model.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

public sealed class UserExplorationsRepository : IUserExplorationsRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
    public UserExplorationsRepository(ZaldeTecDatabaseContext db, ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = db;
        _traceLogger = traceLogger;
    }
    public async Task<List<UserExplorationsRepositoryModel>> GetAllWhereAsync(UserExplorationsRepositoryFilter filter, CancellationToken cToken = default)
    {
        // The trace scope is disposed when the method returns.
        using var tScope = _traceLogger.DeriveTraceEventsLogScope(nameof(UserExplorationsRepository) + "." + nameof(GetAllWhereAsync));

        // ToListAsync runs the filtered query first, so the mapper works on loaded entities in
        // memory rather than inside the SQL translation.
        return (await _db.UserExplorations.AsNoTracking()
            .ApplyFilter(filter)
            .ToListAsync(cToken))
            .Select(exploration => UserExplorationMapper.MapToRepositoryModel(exploration))
            .ToList();
    }


    public async Task<UserExplorationsRepositoryModel> CreateAsync(UserExplorationsRepositoryModel entity, CancellationToken cToken = default)
    {
        UserExploration userExploration = UserExplorationMapper.MapToUserExploration(entity);

        await _db.UserExplorations.AddAsync(userExploration, cToken);
        // Saving before mapping means values the database generates on insert are already set on
        // the entity.
        await _db.SaveChangesAsync(cToken);

        return UserExplorationMapper.MapToRepositoryModel(userExploration);
    }

    public async Task<UserExplorationsRepositoryModel> UpdateAsync(int id, UserExplorationsRepositoryModel entity, CancellationToken cToken = default)
    {
        // FindAsync checks entities the context already tracks before querying the database.
        UserExploration? dbEntity = await _db.UserExplorations.FindAsync(new object[] { id }, cToken);

        if (dbEntity is null)
        {
            throw new InvalidOperationException($"User exploration with id {id} was not found.");
        }

        // Changes made to the tracked entity here are what SaveChangesAsync detects and writes.
        UserExplorationMapper.Map(entity, dbEntity);

        await _db.SaveChangesAsync(cToken);

        return UserExplorationMapper.MapToRepositoryModel(dbEntity);
    }
}
