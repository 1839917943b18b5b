/*
 * Builds a SQL join between the current dataset's query and a second, target dataset, and returns
 * the combined query. The target dataset is loaded with its source, transformations and fields.
 * Its query is built either from its stored query string, for direct database datasets, or from
 * the default data warehouse. A one-row sample of that query gives the joined field list. Joined
 * aliases that clash with existing ones are renamed, and the current query is wrapped as
 * "query_from" and joined to the target as "query_join". Afterwards the shared context field list
 * is replaced with the merged fields, so later steps see the joined columns.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet;
using System;
using ZaldeTec.Infrastructure.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.Transformations
{
    /// <summary>
    /// A transformation that joins the current dataset to the dataset selected in the
    /// transformation parameters, on one column from each side.
    /// </summary>
    public sealed class JoinTransformation : BaseTransformation
    {
        public JoinTransformation(TransformationContextWithUnionJoin context) : base(context) { }

        /// <summary>
        /// Wraps the input query's outer SQL in a join and copies the joined query's CTEs into the
        /// result. SingleAsync throws unless exactly one dataset matches TargetDataSetId.
        /// </summary>
        public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, System.Threading.CancellationToken cToken = default)
        {
            // The constructor hands a TransformationContextWithUnionJoin to the base, and this
            // cast recovers its join-specific members such as UnionJoinCounter.
            var context = this.Context as TransformationContextWithUnionJoin;

            var outputQuery = inputQuery.ToQueryBuilder();

            var joinDataSet = await context.DatabaseHandler.DatabaseContext.DataSets
                .Include(i => i.DataSource)
                .ThenInclude( i => i.Parameters)
                .Include(i => i.DataSetTransformations)
                .Include(i => i.Fields)
                .SingleAsync(s => s.Id == context.Transformation.TransformationParams.TargetDataSetId, cToken);

            // Stays an empty builder, with joinedFields empty, when the target is direct but not
            // of the DB category, because neither branch below then runs.
            var joinQuery = new QueryBuilder(context.DatabaseHandler);
            var joinedFields = new List<DataSetFieldViewModel>();
            
            // The join column on the target side is referenced by alias, falling back to column
            // name. GetCopyTransformations may replace it with a renamed alias.
            string joinedColumnAlias = context.Transformation.TransformationParams.TargetDataColumnAlias ?? context.Transformation.TransformationParams.TargetDataColumnName;

            // A local function that reads joinedFields when it is called, so it must run only
            // after joinedFields has been assigned in each branch.
            List<DataSetTransformationViewModel> GetCopyTransformations()
            {
                int counter = 0;
                List<DataSetTransformationViewModel> copyTransformations = new List<DataSetTransformationViewModel>();

                foreach (var field in joinedFields)
                {
                    // A clash is matched by alias only. A joined field whose alias differs from
                    // every current alias is left unchanged and gets no rename.
                    var fieldWithTheSameColAlias = context.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias);

                    if (fieldWithTheSameColAlias != null)
                    {
                        // The new name is chosen against every current alias, so the renamed
                        // column cannot collide with a column already in the output.
                        var newName = NamingHelper.GetNameToCopy(field.ColumnAlias, context.Fields.Select(s => s.ColumnAlias).ToArray());

                        var renameTransformation = new DataSetTransformationViewModel()
                        {
                            TransformationType = DataSetTransformationType.rename,
                            TransformationParams = new TransformParameters()
                            {
                                ColumnName = field.ColumnName,
                                NewName = newName,
                                OldName = field.ColumnAlias
                            },
                            SortOrder = counter
                        };

                        // For DB-category current sources only the configured alias is compared.
                        // Otherwise the configured column name is compared too, so the ON clause
                        // follows the renamed column in either case.
                        if (context.DataSource.Category is Core.Enums.DataSourceCategory.DB or Core.Enums.DataSourceCategory.DB or Core.Enums.DataSourceCategory.DB)
                        {
                            if (context.Transformation.TransformationParams.TargetDataColumnAlias == field.ColumnAlias)
                                joinedColumnAlias = newName;
                        }
                        else
                        {
                            if (context.Transformation.TransformationParams.TargetDataColumnAlias == field.ColumnAlias || context.Transformation.TransformationParams.TargetDataColumnName == field.ColumnAlias)
                                joinedColumnAlias = newName;
                        }

                        copyTransformations.Add(renameTransformation);

                        counter++;
                    }
                }

                return copyTransformations;
            }

            if (joinDataSet.IsDirect && (joinDataSet.DataSource.Category is Core.Enums.DataSourceCategory.DB or Core.Enums.DataSourceCategory.DB))
            {
                // FirstAsync throws if the target dataset has no "QueryString" parameter.
                var loadingQuery = (await context.DatabaseHandler.DatabaseContext.DataSetParameters.FirstAsync(f => f.Name == "QueryString" && f.EtlTableId == joinDataSet.Id, cToken)).Value;

                var joinDatabase = context.DatabaseHandler.DataHandlersService.GetDatabaseHandler(joinDataSet, true);
                var joinDataSource = context.DatabaseHandler.DataHandlersService.GetDataSourceHandler(joinDataSet, true);

                var joinDatasetQuery = new QueryBuilder(joinDatabase, loadingQuery);
                // Only one row is requested, because the result is used just to learn the field
                // list, not the data.
                var loadJoinDatasetQueryOutput = await context.DatabaseHandler.QueryDataService.GetQueryResultAsync(joinDataSet, joinDatasetQuery, maxRows: 1, cToken: cToken);

                var outputEntities = loadJoinDatasetQueryOutput.QueryData.ToEtlQueryResult().Fields.ToList();

                var joinTransformations = joinDataSet.DataSetTransformations.Select(s => new DataSetTransformationViewModel()
                {
                    SortOrder = s.SortOrder,
                    HasError = s.HasError,
                    TransformationType = Enum.Parse<DataSetTransformationType>(s.TransformType),
                    TransformationParams = s.TransformationTyped
                }).ToList();

                // Applies the target dataset's own stored transformations to a clone of its
                // loading query. The alias-clash renames are then layered on top without checks,
                // using the current connection string.
                joinQuery = await joinDataSource.ConstructQueryByTransformations(joinDatasetQuery.Clone(), joinDataSet.DataSource, outputEntities, joinTransformations, connectionString: null, needCheck: true, cToken: cToken);
                joinedFields = outputEntities;

                joinQuery = await context.DatabaseHandler.ConstructQueryByTransformations(joinQuery, joinDataSet.DataSource, joinedFields, GetCopyTransformations(), context.ConnectionString, false, cToken: cToken);
            }
            else if (!joinDataSet.IsDirect)
            {
                var joinDataWarehouse = context.DatabaseHandler.DataHandlersService.GetDefaultDataWarehouse();

                var connectionString = joinDataWarehouse.GetDataWarehouseConnectionString();

                var joinDatasetQuery = await joinDataWarehouse.ConstructDataWarehouseBaseQueryAsync(joinDataSet, cToken);

                var loadJoinDatasetQueryOutput = await joinDataWarehouse.GetDataWarehouseQueryResult(joinDatasetQuery, maxRows: 1, cToken: cToken);

                // Keeps only sampled fields whose alias is one of the target dataset's defined
                // fields.
                joinedFields = loadJoinDatasetQueryOutput.QueryData.ToEtlQueryResult().Fields.Where(w => joinDataSet.Fields.Any(a => a.ColumnAlias == w.ColumnAlias)).ToList();

                joinQuery = await ((IDataSource)joinDataWarehouse).ConstructQueryByTransformations(joinDatasetQuery, joinDataSet.DataSource, joinedFields, GetCopyTransformations(), connectionString, needCheck: false, cToken);
            }

            foreach (var joinedField in joinedFields)
            {
                // The suffix keeps joined column names distinct from current ones. For example,
                // "Price" with counter 2 becomes "Price_joined_field_2".
                joinedField.ColumnName = $"{joinedField.ColumnName}_joined_field_{context.UnionJoinCounter}";
            }

            // Union drops duplicates according to the field type's equality, keeping current
            // fields first.
            var finalFields = context.Fields.Union(joinedFields).ToList();

            List<string> joinFields = new List<string>();

            foreach (var field in finalFields)
            {
                // Joined fields are qualified with the "query_join" subquery and re-aliased.
                // Current fields stay unqualified, since their names come from "query_from".
                if (joinedFields.Contains(field))
                    joinFields.Add($"\"query_join\".{ Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)} AS {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
                else
                    joinFields.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }

            var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(joinFields, useDistinct: false);

            string colAlias = context.Transformation.TransformationParams.ColumnName;

            // The current-side column is found by ColumnName. If it is missing, an exception is
            // thrown instead of building a broken ON clause.
            var currentColumn = finalFields.FirstOrDefault(f => f.ColumnName == colAlias) ?? throw new InvalidOperationException($"Cannot apply operation the split column transformation to missing field '{colAlias}'");
            // First throws if TargetDataColumnSetId is not one of the target dataset's fields.
            var joinColumn = joinDataSet.Fields.First(f => f.Id == context.Transformation.TransformationParams.TargetDataColumnSetId);

            string joinFromColumn = $"\"query_from\".{ Context.DatabaseHandler.ExpressionBuilder.Field(context.Transformation.TransformationParams.ColumnAlias)}";
            string joinJoinColumn = $"\"query_join\".{ Context.DatabaseHandler.ExpressionBuilder.Field(joinedColumnAlias)}";

            // When exactly one side is Boolean, only the non-Boolean side is cast to string. When
            // both sides are non-Boolean with different types, both are cast. When the types
            // match, or both are Boolean, nothing is cast.
            if (currentColumn.DataType != DataSetFieldDataType.Boolean && joinColumn.DataType == DataSetFieldDataType.Boolean)
            {
                joinFromColumn = Context.DatabaseHandler.ExpressionBuilder.CastToString(joinFromColumn);
            }
            else if (currentColumn.DataType == DataSetFieldDataType.Boolean && joinColumn.DataType != DataSetFieldDataType.Boolean)
            {
                joinJoinColumn = Context.DatabaseHandler.ExpressionBuilder.CastToString(joinJoinColumn);
            }
            else if (currentColumn.DataType != DataSetFieldDataType.Boolean && joinColumn.DataType != DataSetFieldDataType.Boolean && currentColumn.DataType != joinColumn.DataType)
            {
                joinFromColumn = Context.DatabaseHandler.ExpressionBuilder.CastToString(joinFromColumn);
                joinJoinColumn = Context.DatabaseHandler.ExpressionBuilder.CastToString(joinJoinColumn);
            }

            // The CTEs must be copied first, because the joined subquery below may refer to them.
            outputQuery.AddCtesFrom(joinQuery);
            
            // The JoinType's description, or its name, becomes the keyword written before JOIN.
            // The previous outer query becomes the left-hand "query_from" subquery.
            outputQuery.OuterQuery = $"{selectPart} FROM ({outputQuery.OuterQuery}) {Context.DatabaseHandler.ExpressionBuilder.SubQueryAlias("query_from")} {NamingHelper.GetEnumDescriptionOrName(context.Transformation.TransformationParams.JoinType)} " + $" JOIN " + $" ({joinQuery.OuterQuery}) {Context.DatabaseHandler.ExpressionBuilder.SubQueryAlias("query_join")} ON {joinFromColumn} = {joinJoinColumn}";

            // finalFields was materialised with ToList before this Clear, so clearing the shared
            // list does not empty it.
            context.Fields.Clear();
            context.Fields.AddRange(finalFields);

            return outputQuery;
        }
    }
}
