using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Extensions;

namespace ZaldeTec.Services.Etl.ShadowTables;

/// <summary>
/// Keeps the schema name stored with each shadow table (ShadowTablesInfo.DatabaseName) equal to the
/// shadow-tables schema of the settings; run once at start by ShadowTablesSchemaNameHostedService.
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

    /// <summary>
    /// Points every shadow table row at DataWarehouse.ShadowTablesSchemaName (derived at start from
    /// Sources.All.SchemaName), so that rows written under an earlier schema name follow the current
    /// one. Without a schema name in the settings nothing changes.
    /// </summary>
    public async Task ActualizeSchemaNameAsync(CancellationToken cancellationToken)
    {
        var schemaName = _databaseSettings.DataWarehouse?.ShadowTablesSchemaName;
        if (string.IsNullOrWhiteSpace(schemaName))
            return;

        await _db.ShadowTablesInfo
            .Where(x => x.DatabaseName != schemaName)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.DatabaseName, schemaName), cancellationToken);
    }
}
