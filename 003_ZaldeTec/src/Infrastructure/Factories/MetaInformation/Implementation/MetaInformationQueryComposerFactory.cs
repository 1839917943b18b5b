/*
 * Creates query composers that all work over one source, base query and field collection fixed at
 * construction. Create picks the composer class by meta-information kind and returns a new
 * instance on every call. Each instance shares the same three constructor values.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.QueryBuilders;
using ZaldeTec.QueryComposers.MetaInformation;
using ZaldeTec.QueryComposers.MetaInformation.implementation;
using ZaldeTec.SerializationTypes.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Infrastructure.Factories.MetaInformation.Implementation;

public class MetaInformationQueryComposerFactory : IMetaInformationQueryComposerFactory
{
    private readonly IDatabaseSource _databaseHandler;
    private readonly ReadOnlyQuery _baseQuery;
    /// <summary>
    /// Held by reference, so later changes to this collection are seen by composers created after
    /// them.
    /// </summary>
    private readonly ICollection<EtlTableField> _dataSetFields;

    public MetaInformationQueryComposerFactory(IDatabaseSource databaseHandler,
                                               ReadOnlyQuery baseQuery,
                                               ICollection<EtlTableField> dataSetFields)
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(baseQuery, nameof(baseQuery));
        ArgumentNullException.ThrowIfNull(dataSetFields, nameof(dataSetFields));

        _databaseHandler = databaseHandler;
        _baseQuery = baseQuery;
        _dataSetFields = dataSetFields;
    }

    /// <summary>
    /// Low-cardinality composers receive only the ColumnAlias values of String fields, filtered
    /// when Create runs. Example: fields typed String, Int and String yield two aliases, and with
    /// no String fields the list is empty. Data-set composers get the whole collection. Any other
    /// enum value throws ArgumentOutOfRangeException.
    /// </summary>
    public IMetaInformationQueryComposer Create(MetaInformationType metaInformationType) =>
        metaInformationType switch
        {
            MetaInformationType.LowCardinalityMetaInformation =>
                new LowCardinalityMetaInformationQueryQueryComposer(
                    _databaseHandler,
                    _baseQuery,
                    _dataSetFields
                        .Where(field => field.DataType == Core.Enums.DataSetFieldDataType.String)
                        .Select(field => field.ColumnAlias).ToList()),
            MetaInformationType.DataSetMetaInformation =>
                new DataSetMetaInformationQueryComposer(_databaseHandler, _baseQuery, _dataSetFields),
            _ => throw new ArgumentOutOfRangeException(nameof(metaInformationType), metaInformationType, null)
        };
}
