/*
 * Decides which relationship type an application's model uses by loading the application and
 * reading its UsedNewQueryBuilder flag. A missing application throws ApplicationNotFoundException.
 * An unset flag gives Standard. A set flag gives New only when CheckCLickHouseIsDwh on the
 * injected database settings returns true; otherwise the method throws instead of returning a
 * type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.AppModels;



/// <inheritdoc />
public sealed class ModelRelationshipTypeService : IDeterminableRelationshipTypeInModel
{
    #region Constructors

    public ModelRelationshipTypeService(ZaldeTecDatabaseContext db, IOptions<DatabaseSettings> databaseSettings)
    {
        _db = db;
        // The options value is read once here and kept for the lifetime of this service instance.
        _databaseSettings = databaseSettings.Value;
    }

    #endregion


    #region Methods
    #region Public

    /// <inheritdoc />
    public async Task<RelationshipTypeUsedInModel> DetermineRelationshipTypeUsedInModelAsync(int applicationId, CancellationToken cToken = default)
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Generic, nameof(applicationId), nameof(DetermineRelationshipTypeUsedInModelAsync));


        // The read is no-tracking because the entity is only inspected. SingleOrDefaultAsync
        // throws if more than one row shares the identifier.
        Application? application = await _db.Applications
                                            .AsNoTracking()
                                            .SingleOrDefaultAsync(x => x.Id == applicationId, cToken);

        if(application == null)
        {
            throw new ApplicationNotFoundException(applicationId);
        }



        // Standard is the default, and only the UsedNewQueryBuilder flag can change it.
        RelationshipTypeUsedInModel rType = RelationshipTypeUsedInModel.Standard;
        if(application.UsedNewQueryBuilder)
        {
            // When the flag is set but the settings check fails, the method throws rather than
            // falling back to Standard.
            if(_databaseSettings.CheckCLickHouseIsDwh() == false)
            {
                throw new InvalidOperationException("New QueryBuilder is not supported in selected DWH type.");
            }

            rType = RelationshipTypeUsedInModel.New;
        }

        return rType;
    }

    #endregion
    #endregion


    #region Private fields

    private readonly DatabaseSettings _databaseSettings;
    private readonly ZaldeTecDatabaseContext _db;

    #endregion
}
