/*
 * Immutable value record carrying a dataset Id, an IsDirect flag and a data source Id.
 */
namespace ZaldeTec.Core.DTOs.DataSets;

public readonly record struct ApplicationDataSetDTO(
    int  DataSetId,
    bool IsDirect,
    int  DataSourceId
);
