using Microsoft.Extensions.Options;

using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Services.Etl.ShadowTables;

/// <summary>
/// Holds the application database context and the settings read at construction.
/// </summary>
public sealed class ShadowTablesSchemaNameActualizer
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly DatabaseSettings _databaseSettings;

    public ShadowTablesSchemaNameActualizer(ZaldeTecDatabaseContext db,
        IOptions<DatabaseSettings> databaseSettings)
    {
        _db = db;
        // Options are read once here, so later changes to the settings are not seen by this
        // instance.
        _databaseSettings = databaseSettings.Value;
    }
}
