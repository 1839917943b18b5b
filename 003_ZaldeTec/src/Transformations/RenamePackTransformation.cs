using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Applies a sequence of renames as a single SELECT. Chained renames collapse into one, so A→B
/// followed by B→C produces A AS C.
/// </summary>
public sealed class RenamePackTransformation : BasePackTransformation
{
    public RenamePackTransformation(BasePackTransformationContext context) : base(context) { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        
        List<string> selectArgs = new List<string>();
        
        //First we need to group the same renaming transforms together rename back to original is not in the same transformation group.
        List<List<DataSetTransformationViewModel>> transformationGroups = new List<List<DataSetTransformationViewModel>>();
        foreach (DataSetTransformationViewModel transform in Context.Transformations)
        {
            // The first transform always starts a group, so the OldName check below only applies
            // from the second transform onward.
            if (transformationGroups.Count == 0)
            {
                transformationGroups.Add(new List<DataSetTransformationViewModel>() {transform});
                continue;
            }

            if (transform.TransformationParams.OldName == null)
            {
                throw new InvalidOperationException("Applying a RenamePackTransformation with a missing old column name value is not possible.");
            }
            
            //the old name has to coincide with the new name next in line for being in the same transformation group
            List<DataSetTransformationViewModel>? sameGroup = transformationGroups.FirstOrDefault(an => an.Any(t => transform.TransformationParams.OldName.Equals(t.TransformationParams.NewName)));
            
            if (sameGroup == null)
            {
                transformationGroups.Add(new List<DataSetTransformationViewModel>() {transform});
            }
            else
            {
                sameGroup.Add(transform);
            }
        }

        //create the unified set of transformations
        List<DataSetTransformationViewModel> groupedTransforms = transformationGroups
            .Select(s => new DataSetTransformationViewModel()
            {
                TransformationType = s.First().TransformationType,
                SortOrder = s.First().SortOrder,
                HasError = s.First().HasError,
                TransformationParams = new TransformParameters()
                {
                    ColumnAlias = s.First().TransformationParams.ColumnAlias,
                    ColumnName = s.First().TransformationParams.ColumnName,
                    NewName = s.Last().TransformationParams.NewName,
                    OldName = s.First().TransformationParams.OldName
                }
            })
            .ToList();
        
        //We match every DataSetField with the DataSetTransformation that will take effect in via their column names for quicker access.
        Dictionary<DataSetFieldViewModel, DataSetTransformationViewModel> fieldTransformPairs = new Dictionary<DataSetFieldViewModel, DataSetTransformationViewModel>();
        // A group takes the name fields from its first transform and NewName from its last,
        // because the first one locates the source column.
        foreach (DataSetTransformationViewModel transform in groupedTransforms)
        {
            DataSetFieldViewModel? field = Context.DatabaseHandler.GetFieldByTransformationColumn(Context.Fields, transform);
            if (field != null)
            {
                // Dictionary.Add throws if two groups resolve to the same field.
                fieldTransformPairs.Add(field, transform);
            }
        }
        
        //Now we apply the transformations.
        foreach (DataSetFieldViewModel field in Context.Fields)
        {
            // A field matches when either its ColumnName or its ColumnAlias is equal, the same
            // rule RelevantField uses.
            DataSetFieldViewModel? relevantField = fieldTransformPairs.Keys.FirstOrDefault(rf => RelevantField(rf, field));

            if (relevantField != null)
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)} {Keywords.AS} {Context.DatabaseHandler.ExpressionBuilder.Field(fieldTransformPairs[relevantField].TransformationParams.NewName)}");
            }
            else
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
        }
        
        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        string outerQueryAlias = Context.DatabaseHandler.GetTransformInnerQueryAlias(Context.Transformations);
        
        outputQuery.OuterQuery = $"{selectPart} {Keywords.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";
        
        //We are not done yet, we need to also change the Column Alias to match the NewName value as that is our sql's header name
        foreach ((DataSetFieldViewModel field, DataSetTransformationViewModel transformation) in fieldTransformPairs)
        {
            // Aliases are updated only after the SELECT is built, because the select list must
            // reference the columns by their old aliases.
            field.ColumnAlias = transformation.TransformationParams.NewName;
        }
        
        return Task.FromResult(outputQuery);
    }

    /// <summary>
    /// Fields match when their ColumnName or their ColumnAlias is equal.
    /// </summary>
    internal static bool RelevantField(DataSetFieldViewModel lhs, DataSetFieldViewModel rhs)
        => lhs.ColumnName == rhs.ColumnName || lhs.ColumnAlias == rhs.ColumnAlias;
}
