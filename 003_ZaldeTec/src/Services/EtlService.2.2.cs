/*
 * Builds one localized, human-readable line for each transformation of a data set, in SortOrder
 * order. GetTextualTransformations switches on the upper-cased transformation type and reads the
 * typed transformation payload. For several types it maps raw column names to display aliases
 * through dataSet.Fields, then fills a "TextualTransformation..." resource template through the
 * data-set localizer. JOIN and UNION lines are built instead from the GetJoinLabelString and
 * GetUnionLabelString helpers plus literal text. A step that throws is logged with the data set id
 * and left out, so the result can be shorter than the transformation list.
 */
using ZaldeTec.Database.Models.Enums;
using System.Text;
using System.Transactions;
using DuckDB.NET.Data;
using Hangfire;
using Microsoft.AspNetCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Common.Extensions;
using ZaldeTec.Core.Attributes;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Helpers;
using ZaldeTec.Core.Parsers;
using ZaldeTec.Core.Sql;
using ZaldeTec.Core.Sql.Extensions;
using ZaldeTec.Data;
using ZaldeTec.Data.QueryBuilder;
using ZaldeTec.Data.Services;
using ZaldeTec.DataAccess.Services.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.BasicModel;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Services.Filters;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Notifications;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.ApiViewModels;
using ZaldeTec.ViewModels.BasicModelViewModels;
using ZaldeTec.ViewModels.DataConnection;
using ZaldeTec.ViewModels.DataDetector;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataTransfer;
using System.Linq.Expressions;
using System.Text.Encodings.Web;
using TransformParameters = ZaldeTec.ViewModels.DataSet.TransformParameters;

namespace ZaldeTec.Services
{
    /// <summary>
    /// Provides methods for ETL (Extract, Transform, Load) operations on data sets, including
    /// retrieval, execution, and management of data processing jobs.
    /// </summary>
    public sealed class EtlService : IEtlService
    {
        /// <summary>
        /// Resolves the "TextualTransformation..." resource keys with positional format arguments;
        /// this is the only source of wording in the method apart from the JOIN and UNION helpers.
        /// </summary>
        private readonly IStringLocalizer<ApiControllers.DataSets.DataSetsApiController> _dataSetLocalizer;
        /// <summary>
        /// Used only to record a transformation that failed to describe, so the remaining steps
        /// still get their lines.
        /// </summary>
        private readonly ILogger<EtlService> _logger;
        #region Private Methods

        /// <summary>
        /// Returns the descriptions in application order. An empty transformation collection yields
        /// an empty list, and unknown types add nothing. DataSetTransformations must not be null,
        /// because OrderBy runs outside the try block and would throw to the caller.
        /// </summary>
        private List<string> GetTextualTransformations(DataSet dataSet)
        {
            var results = new List<string>();
            // OrderBy is stable, so transformations that share a SortOrder keep their stored
            // relative order in the output.
            foreach (var transform in dataSet.DataSetTransformations.OrderBy(o => o.SortOrder))
            {
                // The try sits inside the loop, so a malformed payload (for example a null
                // TransformationTyped dereferenced with !) only drops that one line.
                try
                {
                    // A null TransformType throws here and is caught below, which skips just this
                    // step. Matching is against the upper-cased text.
                    switch (transform.TransformType.ToUpper())
                    {
                        case TransformationTypes.RENAME:
                            // OldName is preferred for the source column; ColumnName is the
                            // fallback when OldName is absent.
                            var oldName = transform.TransformationTyped?.OldName ?? transform.TransformationTyped?.ColumnName;
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationRename", oldName, transform.TransformationTyped?.NewName));
                            break;

                        case TransformationTypes.CHANGE_TYPE:
                            // The raw ColumnName is looked up in the data set's fields to show its
                            // alias. If no field matches, the raw name is shown instead.
                            var field = dataSet.Fields.FirstOrDefault(f => f.ColumnName == transform.TransformationTyped?.ColumnName);
                            var fieldName = field != null ? field.ColumnAlias : transform.TransformationTyped?.ColumnName;
                            // Type names are fixed English words, not localized. Any enum value
                            // not listed, or a null payload, yields an empty string in the
                            // message.
                            var fieldType = transform.TransformationTyped?.NewType switch
                            {
                                DataSetFieldDataType.Boolean => "Boolean",
                                DataSetFieldDataType.Text => "String",
                                DataSetFieldDataType.Decimal => "Decimal",
                                DataSetFieldDataType.DateTime => "DateTime",
                                DataSetFieldDataType.Date => "Date",
                                DataSetFieldDataType.Time => "Time",
                                DataSetFieldDataType.Numeric => "Numeric",
                                _ => String.Empty,
                            };
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupChangeType", fieldName, fieldType));
                            break;

                        case TransformationTypes.DELETE:
                            var columnNames = transform.TransformationTyped?.ColumnNames;
                            // With two or more columns, aliases are joined, for example aliases
                            // ["A","B"] give "A, B". Raw ColumnNames are used only when
                            // ColumnAliases is null. With one column or none, the first alias is
                            // used, which may be null.
                            if (columnNames is not null && columnNames.Length > 1)
                            {
                                var columnAliases = transform.TransformationTyped!.ColumnAliases ?? transform.TransformationTyped.ColumnNames!;
                                var columnList = string.Join(", ", columnAliases);
                                results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupDeleteMany", columnList));
                            }
                            else
                                results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupDelete", transform.TransformationTyped?.ColumnAliases?.FirstOrDefault()));
                            break;

                        case TransformationTypes.DELETE_OTHER:
                            // A null alias array becomes empty, so the message receives an empty
                            // column list instead of failing.
                            string[] columnNamesD = transform.TransformationTyped?.ColumnAliases ?? new string[] { };
                            var columnsD = string.Join(", ", columnNamesD);
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupDeleteOther", columnsD));
                            break;

                        case TransformationTypes.DUPLICATE:
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupDuplicate",
                                transform.TransformationTyped?.ColumnAlias));
                            break;

                        case TransformationTypes.SORT:
                            // Unlike RENAME, the alias is preferred here and the raw column name
                            // is the fallback.
                            var sortedColumn = transform.TransformationTyped?.ColumnAlias ?? transform.TransformationTyped?.ColumnName;
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupSort",
                                sortedColumn,
                                transform.TransformationTyped?.SortType.ToString()));
                            break;

                        case TransformationTypes.FILTER:
                            // The separator is empty, so several conditions are concatenated back
                            // to back with no space or AND/OR between them.
                            var logicOperator = "";
                            // Only the first filter group is described. Each condition renders as
                            // "[Alias] <operator description> 'value'", for example [Age] ...
                            // '30'. If Filters is null, filters is null and string.Join throws, so
                            // the step is logged and skipped.
                            var filters = transform.TransformationTyped?.Filters?.FirstOrDefault()?.Select(f =>
                                "["+ f.ColumnNameAlias + "] " + f.Operator.GetEnumDescription() + " '" + f.Value + "'"
                                );
                            var filter = string.Join(logicOperator, filters);
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupFilter", filter));
                            break;

                        case TransformationTypes.ROWS:
                            // Count and direction are passed as their ToString text. Mode delete
                            // picks the delete template; every other mode picks the save template.
                            var rows = transform.TransformationTyped?.Count.ToString();
                            var direction = transform.TransformationTyped?.TransformationDirection.ToString();

                            results.Add(transform.TransformationTyped?.TransformationMode == TransformationMode.delete
                                ? _dataSetLocalizer.GetString("TextualTransformationGroupRowsDelete", rows, direction)
                                : _dataSetLocalizer.GetString("TextualTransformationGroupRowsSave", rows, direction));
                            break;

                        case TransformationTypes.HEADER:
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupHeader"));
                            break;

                        case TransformationTypes.REPLACE:
                            // REPLACE lists raw column names, not aliases. OldValue and NewValue
                            // are passed through as stored.
                            var replaceColumns = string.Join(", ", transform.TransformationTyped?.ColumnNames ?? new string[] { });
                            var oldValue = transform.TransformationTyped!.OldValue;
                            var newValue = transform.TransformationTyped!.NewValue;
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupReplace", replaceColumns, oldValue, newValue));
                            break;

                        case TransformationTypes.EXTRACTION:
                            var extractionColumns = string.Join(", ", transform.TransformationTyped?.ColumnNames ?? new string[] { });
                            // Five modes have localized labels. Any other mode falls back to its
                            // enum name, so new modes still produce a line without a resource
                            // entry.
                            var extractionMode = transform.TransformationTyped!.TransformationMode switch
                            {
                                TransformationMode.between => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_Between"),
                                TransformationMode.left => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_Left"),
                                TransformationMode.right => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_Right"),
                                TransformationMode.before_delimiter => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_BeforeDelimiter"),
                                TransformationMode.after_delimiter => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_AfterDelimiter"),
                                _ => transform.TransformationTyped?.TransformationMode.ToString(),
                            };
                            // Packs the raw parameters into one string. For example, aliases
                            // ["Code"], Count 3, StartIndex 1, EndIndex 4 and Delimiter "-" give
                            // "[Code], 3, 1, 4, -". Null parts leave empty segments between the
                            // commas.
                            var extraction = $"[{string.Join(", ", transform.TransformationTyped?.ColumnAliases ?? new string[] { })}], " +
                                                                                                                                         $"{transform.TransformationTyped?.Count}, " +
                                                                                                                                         $"{transform.TransformationTyped?.StartIndex}, " +
                                                                                                                                         $"{transform.TransformationTyped?.EndIndex}, " +
                                                                                                                                         $"{transform.TransformationTyped?.Delimiter}";
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupExtraction",
                                extractionColumns, extractionMode, extraction));
                            break;

                        case TransformationTypes.LETTER_CASE:
                            var letterCaseColumns = string.Join(", ", transform.TransformationTyped?.ColumnNames ?? new string[] { });
                            // Only TransformationDirection.lowercase selects the lower-case label;
                            // every other direction is described as upper case.
                            string type = transform.TransformationTyped!.TransformationDirection == TransformationDirection.lowercase
                                ? _dataSetLocalizer.GetString("TextualTransformationGroupLowerCase")
                                : _dataSetLocalizer.GetString("TextualTransformationGroupUpperCase");
                            //columns, type
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupLetterCase", letterCaseColumns, type));
                            break;

                        case TransformationTypes.ADD_CALCULATED_COLUMN:
                            string newColumn = transform.TransformationTyped?.ColumnName;
                            string formula = transform.TransformationTyped!.Formula;
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupAddCalculatedColumn", newColumn, formula));
                            break;

                        case TransformationTypes.JOIN:
                            // This line is not a resource template. The helper's label is followed
                            // by the quoted target data set name and the bracketed target column
                            // alias, for example <label> 'Sales'[Id].
                            string join = GetJoinLabelString(transform.TransformationTyped?.JoinType);
                            results.Add(join + " '" + transform.TransformationTyped?.TargetDataSetName + "'" + "[" + transform.TransformationTyped?.TargetDataColumnAlias + "]");
                            break;

                        case TransformationTypes.UNION:
                            // Same pattern as JOIN, but without a column part: the helper's label
                            // plus the quoted target data set name.
                            string union = GetUnionLabelString(transform.TransformationTyped?.UnionType) + " '" + transform.TransformationTyped?.TargetDataSetName + "'";
                            results.Add(union);
                            break;

                        case TransformationTypes.SPLIT:
                            // OldName is preferred, with ColumnName as the fallback. Count is
                            // shown as the split limit.
                            var splitTargetColumn = transform.TransformationTyped!.OldName ?? transform.TransformationTyped.ColumnName;
                            var splitLimit = transform.TransformationTyped?.Count.ToString();
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupSplit",
                                splitTargetColumn, splitLimit));
                            break;

                        case TransformationTypes.UNSPLIT:
                            var unsplitTargetColumn = transform.TransformationTyped!.TargetDataColumnName;
                            var unsplitColumnName = transform.TransformationTyped!.NewName;
                            results.Add(_dataSetLocalizer.GetString(
                                "TextualTransformationGroupUnsplit",
                                unsplitTargetColumn,
                                unsplitColumnName
                                ));
                            break;

                        case TransformationTypes.UNIQUE:
                            // Uses the same alias lookup as CHANGE_TYPE, falling back to the raw
                            // column name when no field matches.
                            var field1 = dataSet.Fields.FirstOrDefault(f => f.ColumnName == transform.TransformationTyped!.ColumnName);
                            var fieldName1 = field1 != null ? field1.ColumnAlias : transform.TransformationTyped!.ColumnName;
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupUnique", fieldName1));
                            break;

                        case TransformationTypes.UNPIVOT:
                            var unpivotColumnName = transform.TransformationTyped!.TargetDataColumnName;
                            // The unchecked mode selects the "Default" template; every other mode
                            // uses the plain unpivot template. Both receive the target column
                            // name.
                            var colType = transform.TransformationTyped?.TransformationMode == TransformationMode.@unchecked
                                ? _dataSetLocalizer.GetString("TextualTransformationGroupUnpivotDefault", unpivotColumnName)
                                : _dataSetLocalizer.GetString("TextualTransformationGroupUnpivot", unpivotColumnName);
                            results.Add(colType);
                            break;

                        case TransformationTypes.FILL:
                            // The ordering column is shown by its alias. When no field matches, an
                            // empty string is used rather than the raw name.
                            var orderedField1 = dataSet.Fields.FirstOrDefault(f => f.ColumnName == transform.TransformationTyped!.OrderBy);
                            var orderedFieldName = orderedField1 != null ? orderedField1.ColumnAlias : String.Empty;
                            // Each raw column name is mapped to its field alias. Unmatched names
                            // become empty strings, so they stay in the list as blank entries
                            // instead of being dropped.
                            var columnNamesKFill = 
                                transform.TransformationTyped?.ColumnNames
                                ?.Select(x =>
                                {
                                    var fieldKFill = dataSet.Fields.FirstOrDefault(f => f.ColumnName == x);
                                    return fieldKFill != null ? fieldKFill.ColumnAlias : String.Empty;
                                })
                                .Where(x => x != null);

                            if (columnNamesKFill.Count() < transform.TransformationTyped?.ColumnNames?.Length)
                            {
                                columnNamesKFill = transform.TransformationTyped?.ColumnNames?
                                    .Select(x =>
                                    {
                                        var fieldKFill = dataSet.Fields.FirstOrDefault(f => f.ColumnName == x);
                                        return fieldKFill != null ? fieldKFill.ColumnAlias : String.Empty;
                                    })
                                    .Where(x => x != null);
                            }
                            // A null ColumnNames gives an empty column text.
                            var columSetKFill =  columnNamesKFill == null ? String.Empty : String.Join(", ", columnNamesKFill);
                            // Only TransformationMode.lag is described as fill down; every other
                            // mode reads as fill up.
                            var componente = transform.TransformationTyped!.TransformationMode == TransformationMode.lag
                                ? _dataSetLocalizer.GetString("TextualTransformationGroupFillDown") 
                                : _dataSetLocalizer.GetString("TextualTransformationGroupFillUp");
                            var fillResult = _dataSetLocalizer.GetString("TextualTransformationGroupFill",
                                    columSetKFill, componente, orderedFieldName);
                            results.Add(fillResult);
                            break;

                        case TransformationTypes.GROUP_BY:
                            var columnsG = string.Join(", ", transform.TransformationTyped?.ColumnNames ?? new string[] { });
                            // Each added column renders as its aggregate enum name followed by the
                            // source column in parentheses, and the entries are comma-joined. A
                            // null NewColumns list gives an empty string.
                            var addColumns = string.Join(", ", (transform.TransformationTyped?.NewColumns ?? new List<TransformNewColumns>())
                                .Select(c => $"{c.AggregateFunction.ToString()}({c.ColumnName})"));
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationGroupBy",
                                columnsG, addColumns));
                            break;
                        case TransformationTypes.TRANSPOSE:
                            results.Add(_dataSetLocalizer.GetString("TextualTransformationTranspose"));
                            break;
                        // Types without a case label add no line, so the output silently omits
                        // them.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Logs the exception with the data set id and continues the loop; the failed
                    // step contributes no entry.
                    _logger.LogError(ex, "An error occurred while build textual transformation. DataSetId: {id}", dataSet.Id);
                }
            }

            // Holds one entry per described transformation, in SortOrder order; never null.
            return results;

        }

        #endregion
    }
}
