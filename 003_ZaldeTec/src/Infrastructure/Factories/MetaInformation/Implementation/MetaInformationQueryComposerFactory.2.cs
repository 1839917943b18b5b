/*
 * Creates the query composer for a requested meta-information kind. Every composer it builds
 * shares the one database source, base query and field collection captured at construction.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.QueryComposers.MetaInformation;
using ZaldeTec.QueryComposers.MetaInformation.implementation;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public class MetaInformationQueryComposerFactory
    : IMetaInformationQueryComposerFactory {
    private readonly IDatabaseSource _databaseHandler;
    private readonly ReadOnlyQuery _baseQuery;
    private readonly ICollection<EtlTableField> _dataSetFields;

    public MetaInformationQueryComposerFactory(
        IDatabaseSource databaseHandler, ReadOnlyQuery baseQuery,
        ICollection<EtlTableField> dataSetFields) {

        // Null arguments fail here at construction rather than later inside Create.
        ArgumentNullException.ThrowIfNull(databaseHandler);
        ArgumentNullException.ThrowIfNull(baseQuery);
        ArgumentNullException.ThrowIfNull(dataSetFields);

        _databaseHandler = databaseHandler;
        _baseQuery = baseQuery;
        _dataSetFields = dataSetFields;
    }

    public IMetaInformationQueryComposer
        Create(MetaInformationType metaInformationType) {
        // The low-cardinality composer receives only the aliases of String fields, so a dataset
        // with no String fields hands it an empty list. The dataset composer receives the whole
        // field collection as it is. An unknown kind throws ArgumentOutOfRangeException.
        return metaInformationType switch {
            MetaInformationType.LowCardinalityMetaInformation =>
                new LowCardinalityMetaInformationQueryQueryComposer(
                    _databaseHandler,
                    _baseQuery,
                    _dataSetFields.Where(field =>
                            field.DataType == DataSetFieldDataType.String)
                        .Select(field => field.ColumnAlias)
                        .ToList()),

            MetaInformationType.DataSetMetaInformation =>
                new DataSetMetaInformationQueryComposer(
                    _databaseHandler,
                    _baseQuery,
                    _dataSetFields),

            _ => throw new ArgumentOutOfRangeException(nameof(metaInformationType),
                metaInformationType, null)
        };
    }
}
