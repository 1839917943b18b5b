/*
 * Immutable value record pairing left and right field Ids, each with its dataset Id, with a shadow
 * table's Id, database, table and column name.
 */
namespace ZaldeTec.Core.DTOs.ModelRelationships;

public readonly record struct ShadowModelRelationshipDTO(
    int    Id,
    int    LeftFieldId,
    int    RightFieldId,
    int    LeftFieldDataSetId,
    int    RightFieldDataSetId,
    int    ShadowTableId,
    string DatabaseName,
    string TableName,
    string ColumnName
);
