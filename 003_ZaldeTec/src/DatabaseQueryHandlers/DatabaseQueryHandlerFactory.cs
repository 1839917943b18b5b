/*
 * Builds the database-specific query handler or formula handler for a given data source type. The
 * constructor unwraps each injected options object once and keeps the settings in fields. Each
 * CreateDatabaseQueryHandler call bundles those settings into a new DataHandlerSettings and passes
 * it, with the culture service, to the handler for that type. Formula handlers get only the
 * database settings. A type with no handler makes either method throw NotImplementedException, so
 * callers never receive null.
 */
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using static ZaldeTec.DataHandlers.DataHandlerConfig;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DatabaseFormulaHandlers.Implementation;
using ZaldeTec.DatabaseQueryHandlers.Implementation;
using ZaldeTec.Services.Interfaces;
using System;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.DatabaseQueryHandlers {
    public class DatabaseQueryHandlerFactory : IDatabaseQueryHandlerFactory {
        private readonly ICultureService _cultureService;
        private readonly MemoryCacheSettings _memoryCacheSettings;
        private readonly DatabaseSettings _databaseSettings;
        private readonly QueryConstructionSettings _queryConstructionSettings;
        private readonly DataSourceSettings _dataSourceSettings;
        private readonly FeatureFlagsSettings _featureFlagsSettings;


        /// <summary>
        /// Each options wrapper is unwrapped once here. Every handler this factory creates then
        /// works from the same settings objects held in these fields.
        /// </summary>
        public DatabaseQueryHandlerFactory(ICultureService cultureService, IOptions<MemoryCacheSettings> memoryCacheSettings, IOptions<DatabaseSettings> databaseSettings, IOptions<QueryConstructionSettings> queryConstructionSettings, IOptions<DataSourceSettings> dataSourceSettings, IOptions<FeatureFlagsSettings> featureFlagsSettings) {
            _cultureService = cultureService;
            _memoryCacheSettings = memoryCacheSettings.Value;
            _databaseSettings = databaseSettings.Value;
            _queryConstructionSettings = queryConstructionSettings.Value;
            _dataSourceSettings = dataSourceSettings.Value;
            _featureFlagsSettings = featureFlagsSettings.Value;
        }

        /// <summary>
        /// Builds a new DataHandlerSettings on each call. It only groups the five settings the
        /// factory already holds, so no handler needs the individual options.
        /// </summary>
        private DataHandlerSettings GetDataHandlerSettings() {
            return new DataHandlerSettings() {
                MemoryCache = _memoryCacheSettings,
                DatabaseSettings = _databaseSettings,
                QueryConstructionSettings = _queryConstructionSettings,
                DataSourceSettings = _dataSourceSettings,
                FeatureFlags = _featureFlagsSettings
            };
        }

        public IDatabaseQueryHandler CreateDatabaseQueryHandler(DataSourceType dataSourceType) {
            AbstractDatabaseQueryHandler queryHandler;
            // The settings are built before the switch, so they are also built for a type that
            // then throws in the default branch.
            DataHandlerSettings settings = GetDataHandlerSettings();
            switch (dataSourceType) {
                case DataSourceType.PostgreSQL:
                    queryHandler = new PostgreSQLDatabaseQueryHandler(_cultureService, settings);
                    break;
                case DataSourceType.Clickhouse:
                    queryHandler = new ClickhouseDatabaseQueryHandler(_cultureService, settings);
                    break;
                case DataSourceType.MSSQL:
                    queryHandler = new MSSQLDatabaseQueryHandler(_cultureService, settings);
                    break;
                case DataSourceType.Oracle:
                // Oracle and OracleLegacy fall through to the same handler. Any type without a
                // case throws instead of returning null.
                case DataSourceType.OracleLegacy:
                    queryHandler = new OracleDatabaseQueryHandler(_cultureService, settings);
                    break;
                default:
                    throw new NotImplementedException($"Query handler for {dataSourceType} is not implemented");
            }

            return queryHandler;
        }

        /// <summary>
        /// Only PostgreSQL, ClickHouse and MSSQL have formula handlers here. Both Oracle types
        /// reach the default branch and throw.
        /// </summary>
        public IDatabaseFormulaHandler CreateDatabaseFormulaHandler(DataSourceType dataSourceType) {
            // Every case either assigns a handler or throws, so the null initial value is never
            // returned.
            IDatabaseFormulaHandler formulaHandler = null;
            switch (dataSourceType) {
                case DataSourceType.PostgreSQL:
                    formulaHandler = new PostgreSQLDatabaseFormulaHandler(_databaseSettings);
                    break;
                case DataSourceType.Clickhouse:
                    formulaHandler = new ClickhouseDatabaseFormulaHandler(_databaseSettings);
                    break;
                case DataSourceType.MSSQL:
                    formulaHandler = new MSSQLDatabaseFormulaHandler(_databaseSettings);
                    break;
                default:
                    throw new NotImplementedException($"Formula handler for {dataSourceType} is not implemented");
            }

            return formulaHandler;
        }
    }
}
