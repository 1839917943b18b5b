/*
 * Turns stored ETL transformation rows into flat response objects for the API. Each row's
 * Parameters text is split into a positional list, and the row's TransformationType decides which
 * positions feed which response properties. The list overloads map each row in input order and
 * pass along the ids of every row in the batch. The two "2DataSource" cases use those ids to
 * resolve a stored position into a transformation id. The includeDetail flag only matters in those
 * two cases, and the overloads without it pass true.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Api.Dto.Etl.External.GetTransformations;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Etl.External.GetTransformations.Operators;
using ZaldeTec.Database.Entities.Cube.Etl;
using ZaldeTec.ViewModels.Etl.External.GetTransformations;

namespace ZaldeTec.Api.Mapper.Etl.External;

public partial class ExternalEtlMapper
{
    /// <summary>
    /// Maps a whole batch with includeDetail set to true.
    /// </summary>
    private static IReadOnlyList<ExternalEtlTransformParametersResponse> GetTransformationMapper(
        IReadOnlyList<Transformation> dbData)
    {
        return GetTransformationMapper(dbData, true);
    }
    
    private static IReadOnlyList<ExternalEtlTransformParametersResponse> GetTransformationMapper(
        IReadOnlyList<Transformation> dbData, 
        bool includeDetail)
    {
        // The id list copies dbData's order. The stored positions read by the 2DataSource cases
        // are indexes into this list, so reordering the input changes which ids they resolve to.
        return dbData
            .Select(
                x => GetTransformationMapper(
                    x,
                    dbData.Select(y => y.Id).ToList(),
                    includeDetail)
            ).ToList();
    }
    
    /// <summary>
    /// Maps one row with includeDetail set to true. The caller supplies the batch id list.
    /// </summary>
    private static ExternalEtlTransformParametersResponse GetTransformationMapper(
        Transformation dbData,
        IReadOnlyList<int> allTransformIdList)
    {
        return  GetTransformationMapper(
                dbData,
                allTransformIdList,
                true);
    }
    
    private static ExternalEtlTransformParametersResponse GetTransformationMapper(
        Transformation dbData,
        IReadOnlyList<int> allTransformIdList,
        bool includeDetail)
    {
        // A transformation type that no case below handles keeps this empty response. Every
        // response property is skipped when null, so it serializes as an empty JSON object.
        var result = new ExternalEtlTransformParametersResponse();
        // Every case reads fixed positions from this list. A stored string with fewer values than
        // its case expects fails on the index, and a non-numeric value fails in int.Parse.
        var paramList = IExternalEtlTransformParametersRequest.ConvertFromString(dbData.Parameters);

        switch (dbData.TransformationType)
        {
            // Layout is column, new name, new type.
            case ExternalTransformationType.Transform:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    NewName = paramList[1],
                    NewType = ExternalDataSetFieldDataType.CreateFromValue(paramList[2]),
                };
                break;
            }
            // Layout is column, culture, pattern. Culture and pattern are passed through as raw
            // text.
            case ExternalTransformationType.Format:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    Culture = paramList[1],
                    Pattern = paramList[2],
                };
                break;
            }
            // Layout is column, sort type.
            case ExternalTransformationType.Sort:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    SortType = ExternalConfigSortType.CreateFromValue(paramList[1]),
                };
                break;
            }
            case ExternalTransformationType.Filter:
            {
                // Position 0 goes through bool.Parse, which accepts "true" or "false" in any
                // letter case and throws on anything else. That flag and the text at position 1
                // are handed together to the shared filter mapper.
                result = new ExternalEtlTransformParametersResponse
                {
                    Filters = ExternalSharedMapper.FilterMapper(bool.Parse(paramList[0]), paramList[1])
                };
                break;
            }
            case ExternalTransformationType.Rename:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    NewName = paramList[1],
                };
                break;
            }
            // Six positions: column, mode, direction, old value, new value, count. The count must
            // parse as an int.
            case ExternalTransformationType.Replace:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    TransformationMode = ExternalTransformationMode.CreateFromValue(paramList[1]),
                    TransformationDirection = ExternalTransformationDirection.CreateFromValue(paramList[2]),
                    OldValue = paramList[3],
                    NewValue = paramList[4],
                    Count = int.Parse(paramList[5])
                };
                break;
            }
            // Here the order is column, count, direction, value. The value lands in NewValue, so
            // it is serialized under "replace_to".
            case ExternalTransformationType.Pad:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    Count = int.Parse(paramList[1]),
                    TransformationDirection = ExternalTransformationDirection.CreateFromValue(paramList[2]),
                    NewValue = paramList[3]
                };
                break;
            }
            // Direction comes before count here, the reverse of Pad. Position 3 goes into NewName,
            // serialized as "new_name".
            case ExternalTransformationType.Crop:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    TransformationDirection = ExternalTransformationDirection.CreateFromValue(paramList[1]),
                    Count = int.Parse(paramList[2]),
                    NewName = paramList[3]
                };
                break;
            }
            case ExternalTransformationType.ParseJson:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    NewColumns = ExternalSharedMapper.ParseJsonColumnsMapper(paramList[1]).ToList()
                };
                break;
            }
            // The stored mode and delimiter are copied as they are. No columns are produced here.
            case ExternalTransformationType.SplitColumn:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    TransformationMode = ExternalTransformationMode.CreateFromValue(paramList[1]),
                    Delimiter = paramList[2]
                };
                break;
            }
            // Position 0 holds a packed list of column names, which the shared mapper splits into
            // the ColumnNames array.
            case ExternalTransformationType.JoinColumns:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[0]),
                    Delimiter = paramList[1],
                    ColumnAlias = paramList[2]
                };
                break;
            }
            // Both ids at positions 1 and 3 must parse as ints.
            case ExternalTransformationType.Lookup:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnName = paramList[0],
                    TargetDataSetId = int.Parse(paramList[1]),
                    TargetDataSetName = paramList[2],
                    TargetDataColumnSetId = int.Parse(paramList[3]),
                    TargetDataColumnName = paramList[4],
                    TargetDataColumnAlias = paramList[5],
                };
                break;
            }
            case ExternalTransformationType.Interpolate:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[0]),
                    ColumnAliases = ExternalSharedMapper.ColumnNameMapper(paramList[1]),
                };
                break;
            }
            case ExternalTransformationType.Formula:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    Formula = paramList[0],
                    ColumnAlias = paramList[1]
                };
                break;
            }
            // Aggregation and Rollup read the identical layout: packed columns, alias, formula.
            case ExternalTransformationType.Aggregation:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[0]),
                    ColumnAlias = paramList[1],
                    Formula = paramList[2]
                };
                break;
            }
            case ExternalTransformationType.Rollup:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[0]),
                    ColumnAlias = paramList[1],
                    Formula = paramList[2]
                };
                break;
            }
            // Join stores the join type first, then the target dataset, then the source column,
            // then the target column's id, name and alias.
            case ExternalTransformationType.Join:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    JoinType = ExternalDataSetJoinType.CreateFromValue(paramList[0]),
                    TargetDataSetId = int.Parse(paramList[1]),
                    TargetDataSetName = paramList[2],
                    ColumnName = paramList[3],
                    TargetDataColumnSetId = int.Parse(paramList[4]),
                    TargetDataColumnName = paramList[5],
                    TargetDataColumnAlias = paramList[6]
                };
                break;
            }
            // Union uses nine positions. Both column lists at 4 and 5 are packed strings split by
            // the shared mapper.
            case ExternalTransformationType.Union:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    UnionType = ExternalUnionType.CreateFromValue(paramList[0]),
                    UnionMode = ExternalUnionMode.CreateFromValue(paramList[1]),
                    TargetDataSetId = int.Parse(paramList[2]),
                    TargetDataSetName = paramList[3],
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[4]),
                    ColumnAliases = ExternalSharedMapper.ColumnNameMapper(paramList[5]),
                    TargetDataColumnSetId = int.Parse(paramList[6]),
                    TargetDataColumnName = paramList[7],
                    TargetDataColumnAlias = paramList[8]
                };
                break;
            }
            // Same layout as Union with the two leading type and mode values dropped, so every
            // position shifts down by two.
            case ExternalTransformationType.UnionAll:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    TargetDataSetId = int.Parse(paramList[0]),
                    TargetDataSetName = paramList[1],
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[2]),
                    ColumnAliases = ExternalSharedMapper.ColumnNameMapper(paramList[3]),
                    TargetDataColumnSetId = int.Parse(paramList[4]),
                    TargetDataColumnName = paramList[5],
                    TargetDataColumnAlias = paramList[6]
                };
                break;
            }
            case ExternalTransformationType.OrderBy:
            {
                result = new ExternalEtlTransformParametersResponse
                {
                    OrderBy = paramList[0],
                };
                break;
            }
            case ExternalTransformationType.Join2DataSource:
            {
                // Position 1 is a position in the batch id list. If it is not -1 and this row's
                // FromTransformationId exceeds the id at that position, the raw position itself is
                // returned as TargetDataSetId. Otherwise the position (plus 2 when includeDetail
                // is true) is looked up and that id is returned. Example with ids [10,11,12,13,14]
                // and position 1: FromTransformationId 12 gives 12 > 11, so the result is 1.
                // FromTransformationId 5 with includeDetail true gives index 3, so the result is
                // 13.
                var dataSetIndex2 = int.Parse(paramList[1]);
                result = new ExternalEtlTransformParametersResponse
                {
                    JoinType = ExternalDataSetJoinType.CreateFromValue(paramList[0]),

                    TargetDataSetId =
                        dataSetIndex2 != -1 && dbData.FromTransformationId > allTransformIdList[dataSetIndex2]
                            ? int.Parse(paramList[1])
                            : allTransformIdList[
                                !includeDetail ? int.Parse(paramList[1]) : int.Parse(paramList[1]) + 2],
                    TargetDataSetName = paramList[2],
                    ColumnName = paramList[3],
                    TargetDataColumnSetId = int.Parse(paramList[4]),
                    TargetDataColumnName = paramList[5],
                    TargetDataColumnAlias = paramList[6],
                };
                break;
            }
            case ExternalTransformationType.UnionAll2DataSource:
            {
                // Uses the same position-or-id rule as Join2DataSource, but reads the position
                // from index 0. The remaining layout matches UnionAll.
                var dataSetIndex = int.Parse(paramList[0]);
                result = new ExternalEtlTransformParametersResponse
                {
                    TargetDataSetId =
                        dataSetIndex != -1 && dbData.FromTransformationId > allTransformIdList[dataSetIndex]
                            ? int.Parse(paramList[0])
                            : allTransformIdList[
                                !includeDetail ? int.Parse(paramList[0]) : int.Parse(paramList[0]) + 2],
                    TargetDataSetName = paramList[1],
                    ColumnNames = ExternalSharedMapper.ColumnNameMapper(paramList[2]),
                    ColumnAliases = ExternalSharedMapper.ColumnNameMapper(paramList[3]),
                    TargetDataColumnSetId = int.Parse(paramList[4]),
                    TargetDataColumnName = paramList[5],
                    TargetDataColumnAlias = paramList[6]
                };
                break;
            }
        }

        // The returned response carries only the properties its case filled. Every other property
        // stays null.
        return result;
    }
}
