/*
 * Turns a chosen set of columns into rows. The shared field list in the context is edited in
 * place: the chosen fields are removed, and two new columns are added. One is a string attribute
 * column and the other is a nullable value column, both named with the transformation's sort
 * order. The SQL is produced by a dialect-specific helper picked by the database handler's type.
 * The result is wrapped as a select of all columns from an aliased subquery.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Database.Models;

namespace ZaldeTec.Transformations;

public sealed class UnpivotTransformation : BaseTransformation
{
    public UnpivotTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputQuery);

        var outputQuery = inputQuery.ToQueryBuilder();
        var fields = Context.Fields;
        var transformation = Context.Transformation;
        var columnNames = transformation.TransformationParams.ColumnNames;
        var columnAliases = transformation.TransformationParams.ColumnAliases;
        List<DataSetFieldViewModel> unpivotedFields;

        // Aliases are used when any are given; otherwise names are used. In checked mode the
        // listed columns are unpivoted, and in any other mode every unlisted column is. For fields
        // A, B and C with aliases [B], checked mode unpivots B and other modes unpivot A and C.
        if(columnAliases is { Length: > 0 })
        {
            unpivotedFields = transformation.TransformationParams.TransformationMode == TransformationMode.@checked
                ? fields.Where(w => columnAliases.Contains(w.ColumnAlias)).ToList()
                : fields.Where(w => !columnAliases.Contains(w.ColumnAlias)).ToList();
        }
        else
        {
            unpivotedFields = transformation.TransformationParams.TransformationMode == TransformationMode.@checked
                ? fields.Where(w => columnNames.Contains(w.ColumnName)).ToList()
                : fields.Where(w => !columnNames.Contains(w.ColumnName)).ToList();
        }               

        // Taken before the field list is edited, so it holds the aliases of the columns carried
        // along unchanged.
        var otherFieldNames = fields.Except(unpivotedFields).Select(s => s.ColumnAlias).ToArray();

        // The sort order is appended to both names. Sort order 3 gives UnpivotAttribute_3 and
        // UnpivotValue_3.
        string newColumnAttributeName = $"UnpivotAttribute_{transformation.SortOrder}";
        string newColumnValueName = $"UnpivotValue_{transformation.SortOrder}";

        //задаем тип данных для новой колонки с значением
        DataSetFieldDataType baseDataType = (DataSetFieldDataType)(unpivotedFields.Select(s => s.DataType).Distinct().Count() == 1
            ? unpivotedFields.First().DataType
            : DataSetFieldDataType.String);

        fields.Add(new DataSetFieldViewModel()
        {
            ColumnName = newColumnAttributeName,
            ColumnAlias = newColumnAttributeName,
            DataType = DataSetFieldDataType.String,
            FieldType = DataSetFieldType.Column
        });

        // Only the value column is marked nullable. The attribute column keeps the default.
        fields.Add(new DataSetFieldViewModel()
        {
            ColumnName = newColumnValueName,
            ColumnAlias = newColumnValueName,
            DataType = baseDataType,
            FieldType = DataSetFieldType.Column,
            Nullable = true
        });

        // Once the unpivoted fields leave the shared list, later steps see the remaining columns
        // plus the two new ones.
        fields.RemoveAll(r => unpivotedFields.Contains(r));

        outputQuery = GetTransformationUnpivotQuery(outputQuery, unpivotedFields, transformation, otherFieldNames, newColumnAttributeName, newColumnValueName,
            baseDataType);

        string alias = GetTransformInnerQueryAlias(transformation);

        // The dialect-specific query is wrapped once more under the transformation's alias,
        // selecting every column it produces.
        outputQuery.OuterQuery = $"{SqlKeyword.Select} * {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, alias)}";

        return Task.FromResult(outputQuery);
    }

    private QueryBuilder GetTransformationUnpivotQuery(QueryBuilder outputQuery, List<DataSetFieldViewModel> unpivotedFields,
        DataSetTransformationViewModel transformation, string[] otherFieldNames, string attributeColumnName, string valueColumnName,
        DataSetFieldDataType baseDataType)
    {
        // MSSQL and Oracle handlers each get their own transformer, and every other handler uses
        // the common one. Each transformer receives the handler's expression builder.
        QueryBuilder result = Context.DatabaseHandler switch
        {
            MSSQLDataHandler => UnpivotQueryTransformer.TransformMsSql(outputQuery, unpivotedFields, transformation, otherFieldNames, attributeColumnName,
                valueColumnName, baseDataType, Context.DatabaseHandler.ExpressionBuilder),

            OracleDataHandler => UnpivotQueryTransformer.TransformOracle(outputQuery, unpivotedFields, transformation, otherFieldNames, attributeColumnName,
                valueColumnName, baseDataType, Context.DatabaseHandler.ExpressionBuilder),

            _ => UnpivotQueryTransformer.TransformCommon(outputQuery, unpivotedFields, transformation, otherFieldNames, attributeColumnName, valueColumnName,
                baseDataType, Context.DatabaseHandler.ExpressionBuilder)
        };

        return result;
    }
}
