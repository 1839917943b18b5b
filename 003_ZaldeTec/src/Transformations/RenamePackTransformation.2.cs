/*
 * Collapses a chain of linked rename transformations into one outer SELECT. Transformations are
 * grouped into packs in which each later rename continues an earlier one. Each pack is reduced to
 * a single rename from its first old name to its last new name, and the reduced renames are
 * matched to dataset fields. Every field is then selected from the wrapped input query, either as
 * is or aliased to its final name. The ColumnAlias values of matched fields are updated
 * afterwards, so later steps see the new names.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Пакет преобразований Переименовать, связанных между собой
/// </summary>
public sealed class RenamePackTransformation : BasePackTransformation
{
    public RenamePackTransformation(BasePackTransformationContext context) : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var selectArgs = new List<string>();

        var packsOfTransformations = new List<List<DataSetTransformationViewModel>>();
        foreach (var transform in Context.Transformations)
        {
            // Если паков ещё нет, создаём первый
            if (packsOfTransformations.Count == 0)
            {
                packsOfTransformations.Add([transform]);
            }
            else
            {
                // Ищем есть ли пак с предыдущим и добавляем если есть
                var overrideFields = packsOfTransformations.FirstOrDefault(an => an.Any(t => transform.TransformationParams.OldName.Equals(t.TransformationParams.NewName)));
                if (overrideFields is null)
                    packsOfTransformations.Add([transform]);
                else
                    overrideFields.Add(transform);
            }
        }

        // Each pack becomes one rename. It keeps the first member's type, sort order, error flag,
        // column and OldName, and takes the last member's NewName, so [A→B, B→C] reduces to A→C.
        var reduceTransforms = packsOfTransformations.Select((s) => new DataSetTransformationViewModel
            {
                TransformationType = s.First().TransformationType,
                SortOrder = s.First().SortOrder,
                HasError = s.First().HasError,
                TransformationParams = new TransformParameters
                {
                    ColumnAlias = s.First().TransformationParams.ColumnAlias,
                    ColumnName = s.First().TransformationParams.ColumnName,
                    NewName = s.Last().TransformationParams.NewName,
                    OldName = s.First().TransformationParams.OldName
                }
            })
            .ToList();

        var transformMap = new Dictionary<DataSetFieldViewModel, DataSetTransformationViewModel>();
        foreach (var reduceTransform in reduceTransforms)
        {
            // Reduced renames that resolve to no field are dropped. Dictionary.Add throws if two
            // reduced renames resolve to the same field.
            var field = Context.DatabaseHandler.GetFieldByTransformationColumn(Context.Fields, reduceTransform);
            if (field is not null)
                transformMap.Add(field, reduceTransform);
        }

        foreach (var field in Context.Fields)
        {
            static bool SearchCondition(DataSetFieldViewModel lhs, DataSetFieldViewModel rhs)
            {
                return lhs.ColumnName == rhs.ColumnName || lhs.ColumnAlias == rhs.ColumnAlias;
            }

            // A field is renamed by the first map key whose ColumnName or ColumnAlias equals its
            // own, so a rename can apply through either identifier.
            var renFieldKey = transformMap.Keys.FirstOrDefault(rf => SearchCondition(rf, field));
            if (renFieldKey is not null)
            {
                // The source is the field's current alias as exposed by the inner query, and the
                // output alias is the pack's final name.
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)} {EvvivioSqlConstants.As} {Context.DatabaseHandler.ExpressionBuilder.Field(transformMap[renFieldKey].TransformationParams.NewName)}");
            }
            else
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        var outerQueryAlias = Context.DatabaseHandler.GetTransformInnerQueryAlias(Context.Transformations);
        outputQuery.OuterQuery = $"{selectPart} {EvvivioSqlConstants.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";

        // Применяем переименования к полям, чтобы это было отображено в наборе данных
        foreach (var (field, transform) in transformMap)
        {
            // Aliases change only after the SELECT is built, because the SELECT must read the old
            // aliases from the subquery.
            field.ColumnAlias = transform.TransformationParams.NewName;
        }

        return Task.FromResult(outputQuery);
    }
}
