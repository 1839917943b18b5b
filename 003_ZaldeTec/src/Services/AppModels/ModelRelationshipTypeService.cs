/*
 * Decides whether an application's model uses raw or shadow relationships. It checks the id, loads
 * the application without tracking and throws ApplicationNotFoundException when none matches. It
 * then returns Raw unless the application is flagged for the new query builder. In that case it
 * returns Shadow, provided CheckCLickHouseIsDwh accepts the database settings, which are read once
 * from options at construction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.AppModels;

public sealed class ModelRelationshipTypeService : IDeterminableRelationshipTypeInModel
{
    private readonly DatabaseSettings _databaseSettings;

    private readonly ZaldeTecDatabaseContext _db;

    public ModelRelationshipTypeService(
        ZaldeTecDatabaseContext db,
        IOptions<DatabaseSettings> databaseSettings)
    {
        _db = db;
        _databaseSettings = databaseSettings.Value;
    }

    public async Task<RelationshipTypeUsedInModel> DetermineRelationshipTypeUsedInModelAsync(
        int applicationId,
        CancellationToken cToken = default)
    {
        // Zero or negative ids are rejected here, before any database round trip.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);

        // SingleOrDefaultAsync also throws if more than one row shares the id; the entity is only
        // read, so tracking is off.
        var isExist = await _db.Applications
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == applicationId,
                cToken);

        if (isExist is null)
        {
            throw new ApplicationNotFoundException(applicationId);
        }

        // Raw (DWH) relationships stay the answer unless the application uses the new query builder,
        // whose relationships are shadow tables in ClickHouse.
        var type = RelationshipTypeUsedInModel.Raw;

        if (isExist.UsedNewQueryBuilder)
        {
            // The settings are checked only for new-query-builder applications, so applications
            // without the flag get Raw whatever the DWH type.
            if (!_databaseSettings.CheckCLickHouseIsDwh())
            {
                throw new InvalidOperationException("New QueryBuilder is not supported in selected DWH type.");
            }

            type = RelationshipTypeUsedInModel.Shadow;
        }

        return type;
    }
}
