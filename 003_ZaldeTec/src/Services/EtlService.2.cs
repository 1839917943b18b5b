/*
 * Turns a data set's stored ETL transformations into localized, human-readable sentences, one per
 * recognized transformation, in ascending SortOrder. Each transformation's TransformType is
 * upper-cased and matched against EtlTransformType names. Its typed payload supplies the column
 * names, aliases, modes, counts and values passed as format arguments to resource strings from
 * _dataSetLocalizer. Several cases look up the data set's Fields to show a column alias instead of
 * a raw column name, while JOIN and UNION build their text around labels from GetJoinLabelString
 * and GetUnionLabelString. A transformation that throws is logged with the data set id and
 * skipped, so the result can have fewer entries than the data set has transformations.
 */
using ZaldeTec.Database.Models.Enums;
using System.Text;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    public sealed partial class EtlService : IEtlService
    {
        /// <summary>
        /// Builds the list entry by entry; a TransformType that matches no case falls through the
        /// switch and adds nothing, so the result is not index-aligned with DataSetTransformations.
        /// </summary>
        private List<string> GetTextualTransformations(DataSet dataSet)
        {
            var returnedData = new List<string>();
            // OrderBy sorts by SortOrder instead of the collection's own order, and keeps ties in
            // their original relative order because it is a stable sort.
            foreach (var t in dataSet.DataSetTransformations.OrderBy(o => o.SortOrder))
            {
                // The try is per transformation, so an exception from one entry, such as a member
                // access after a null-forgiving TransformationTyped!, drops only that entry and
                // the loop continues.
                try
                {
                    // Upper-casing the type makes matching case-insensitive: a stored "rename" or
                    // "Rename" still matches nameof(EtlTransformType.RENAME).
                    switch (t.TransformType.ToUpper())
                    {
                        case nameof(EtlTransformType.RENAME):

                            // OldName takes precedence and ColumnName is the fallback; if both are
                            // null, the localizer receives a null argument.
                            var oldName = t.TransformationTyped?.OldName ?? t.TransformationTyped?.ColumnName;

                            var rename = _dataSetLocalizer.GetString("TextualTransformationRename", oldName, t.TransformationTyped?.NewName);
                            returnedData.Add(rename);
                            break;

                        case nameof(EtlTransformType.CHANGE_TYPE):

                            // Takes the first field whose ColumnName matches, so its alias can be
                            // shown; with no match, the raw column name from the payload is used
                            // instead.
                            var changeTypeField = dataSet.Fields.FirstOrDefault(f => f.ColumnName == t.TransformationTyped?.ColumnName);
                            var columnAlias = changeTypeField != null ? changeTypeField.ColumnAlias : t.TransformationTyped?.ColumnName;

                            // Each known type maps to a fixed, non-localized type name; a null or
                            // unlisted NewType becomes an empty string in the message.
                            var changeType = t.TransformationTyped?.NewType switch
                            {
                                DataSetFieldDataType.Boolean => "Boolean",
                                DataSetFieldDataType.String => "String",
                                DataSetFieldDataType.Decimal => "Decimal",
                                DataSetFieldDataType.DateTime => "DateTime",
                                DataSetFieldDataType.Date => "Date",
                                DataSetFieldDataType.Time => "Time",
                                DataSetFieldDataType.Numeric => "Numeric",
                                _ => string.Empty
                            };

                            var changeTypeParams = _dataSetLocalizer.GetString("TextualTransformationGroupChangeType", columnAlias, changeType);
                            returnedData.Add(changeTypeParams);
                            break;

                        case nameof(EtlTransformType.DELETE):

                            // With more than one column name, the plural message lists aliases
                            // when present, otherwise raw names: ColumnNames ["a", "b"] and no
                            // aliases give "a, b".
                            if (t.TransformationTyped?.ColumnNames is not null && t.TransformationTyped.ColumnNames.Length > 1)
                            {
                                var colNamesMany = t.TransformationTyped.ColumnAliases ?? t.TransformationTyped.ColumnNames;
                                var columnNamesStrMany = string.Join(", ", colNamesMany);

                                var deleteStrMany = _dataSetLocalizer.GetString("TextualTransformationGroupDeleteMany", columnNamesStrMany);
                                returnedData.Add(deleteStrMany);
                            }
                            else
                            {
                                // The single-column message uses only the first alias; when
                                // ColumnAliases is null, the argument is null even if ColumnNames
                                // holds a name.
                                var deleteStr = _dataSetLocalizer.GetString("TextualTransformationGroupDelete", t.TransformationTyped?.ColumnAliases?.FirstOrDefault());
                                returnedData.Add(deleteStr);
                            }
                            break;

                        case nameof(EtlTransformType.DELETE_OTHER):

                            // Only aliases are listed here; when they are missing, the message
                            // gets an empty column list rather than raw names.
                            var columnNames = t.TransformationTyped?.ColumnAliases ?? Array.Empty<string>();
                            var columnNamesStr = string.Join(", ", columnNames);

                            var deleteOtherStr = _dataSetLocalizer.GetString("TextualTransformationGroupDeleteOther", columnNamesStr);
                            returnedData.Add(deleteOtherStr);
                            break;

                        case nameof(EtlTransformType.DUPLICATE):

                            var duplicateStr = _dataSetLocalizer.GetString("TextualTransformationGroupDuplicate", t.TransformationTyped?.ColumnAlias);
                            returnedData.Add(duplicateStr);
                            break;

                        case nameof(EtlTransformType.SORT):

                            // The alias is preferred here, unlike the field lookup used for
                            // CHANGE_TYPE; the raw ColumnName is the fallback.
                            var colNameSort = t.TransformationTyped?.ColumnAlias ?? t.TransformationTyped?.ColumnName;

                            // SortType is passed as its enum name, not as localized text.
                            var textParamsSort = _dataSetLocalizer.GetString("TextualTransformationGroupSort", colNameSort, t.TransformationTyped?.SortType.ToString());
                            returnedData.Add(textParamsSort);
                            break;

                        case nameof(EtlTransformType.FILTER):

                            // Only the first filter group is described, with each filter rendered
                            // through its own ToString and the results joined by commas.
                            var filtersStr = string.Join(", ", t.TransformationTyped?.Filters?.FirstOrDefault()?.Select(f => f.ToString()));

                            var filter = _dataSetLocalizer.GetString("TextualTransformationGroupFilter", filtersStr);
                            returnedData.Add(filter);
                            break;

                        case nameof(EtlTransformType.ROWS):

                            // Count and direction are passed as their ToString text; a null
                            // payload makes both null.
                            var countStr = t.TransformationTyped?.Count.ToString();
                            var directionStr = t.TransformationTyped?.TransformationDirection.ToString();

                            // Only the delete mode selects the delete message; every other mode,
                            // and a null payload, produces the save message.
                            var rowsStr = t.TransformationTyped?.TransformationMode == TransformationMode.delete
                                ? _dataSetLocalizer.GetString("TextualTransformationGroupRowsDelete", countStr, directionStr)
                                : _dataSetLocalizer.GetString("TextualTransformationGroupRowsSave", countStr, directionStr);

                            returnedData.Add(rowsStr);
                            break;

                        case nameof(EtlTransformType.HEADER):

                            // The header message takes no arguments, since the payload carries
                            // nothing shown here.
                            var headerStr = _dataSetLocalizer.GetString("TextualTransformationGroupHeader");
                            returnedData.Add(headerStr);
                            break;

                        case nameof(EtlTransformType.REPLACE):

                            // Columns are listed by raw name, and a missing list becomes an empty
                            // string.
                            var columnsStrReplace = string.Join(", ", t.TransformationTyped?.ColumnNames ?? Array.Empty<string>());

                            // Old and new values are passed through verbatim, whatever their type.
                            var oldValue = t.TransformationTyped!.OldValue;
                            var newValue = t.TransformationTyped!.NewValue;

                            var replaceStr = _dataSetLocalizer.GetString("TextualTransformationGroupReplace", columnsStrReplace, oldValue, newValue);
                            returnedData.Add(replaceStr);
                            break;

                        case nameof(EtlTransformType.EXTRACTION):

                            var columnsStrExtraction = string.Join(", ", t.TransformationTyped?.ColumnNames ?? Array.Empty<string>());

                            // The cast on the first arm makes the whole switch type string?, so
                            // the other arms' localized strings convert to string; an unlisted
                            // mode falls back to its enum name.
                            var transformationModeStr = t.TransformationTyped!.TransformationMode switch
                            {
                                TransformationMode.between => (string?)_dataSetLocalizer.GetString("TextualTransformationGroupExtraction_Between"),
                                TransformationMode.left => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_Left"),
                                TransformationMode.right => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_Right"),
                                TransformationMode.before_delimiter => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_BeforeDelimiter"),
                                TransformationMode.after_delimiter => _dataSetLocalizer.GetString("TextualTransformationGroupExtraction_AfterDelimiter"),
                                _ => t.TransformationTyped.TransformationMode.ToString()
                            };

                            // Every extraction parameter is included whatever the mode: aliases
                            // ["A", "B"], Count 3, StartIndex 1, EndIndex 4 and Delimiter "-" give
                            // "[A, B], 3, 1, 4, -", and null parts render as empty text.
                            var parameterStr = $"[{string.Join(", ", t.TransformationTyped?.ColumnAliases ?? Array.Empty<string>())}], {t.TransformationTyped?.Count}, {t.TransformationTyped?.StartIndex}, {t.TransformationTyped?.EndIndex}, {t.TransformationTyped?.Delimiter}";

                            var extractionStr = _dataSetLocalizer.GetString("TextualTransformationGroupExtraction", columnsStrExtraction, transformationModeStr, parameterStr);
                            returnedData.Add(extractionStr);
                            break;

                        case nameof(EtlTransformType.LETTER_CASE):

                            var columnsStrLC = string.Join(", ", t.TransformationTyped?.ColumnNames ?? Array.Empty<string>());
                            // Any direction other than lowercase is described as upper case.
                            var letterCase = t.TransformationTyped!.TransformationDirection == TransformationDirection.lowercase ? _dataSetLocalizer.GetString("TextualTransformationGroupLowerCase") : _dataSetLocalizer.GetString("TextualTransformationGroupUpperCase");

                            var lcStr = _dataSetLocalizer.GetString("TextualTransformationGroupLetterCase", columnsStrLC, letterCase);
                            returnedData.Add(lcStr);
                            break;

                        case nameof(EtlTransformType.ADD_CALCULATED_COLUMN):

                            var calculatedColumn = t.TransformationTyped?.ColumnName;
                            // The formula is shown exactly as stored, next to the name of the
                            // column it produces.
                            var formula = t.TransformationTyped!.Formula;

                            var addCalcColStr = _dataSetLocalizer.GetString("TextualTransformationGroupAddCalculatedColumn", calculatedColumn, formula);
                            returnedData.Add(addCalcColStr);

                            break;

                        case nameof(EtlTransformType.JOIN):

                            // The message is assembled here rather than from a resource format:
                            // the join label, the target data set name in quotes, then the target
                            // column alias in brackets, such as "label 'Sales'[Id]".
                            var join = GetJoinLabelString(t.TransformationTyped?.JoinType);
                            var joinStr = $"{join} '{t.TransformationTyped?.TargetDataSetName}'[{t.TransformationTyped?.TargetDataColumnAlias}]";
                            returnedData.Add(joinStr);

                            break;

                        case nameof(EtlTransformType.UNION):

                            // Like JOIN, this is built inline, from the union label and the quoted
                            // target data set name.
                            var union = GetUnionLabelString(t.TransformationTyped?.UnionType);
                            var unionStr = $"{union} '{t.TransformationTyped?.TargetDataSetName}'";
                            returnedData.Add(unionStr);

                            break;

                        case nameof(EtlTransformType.SPLIT):

                            // OldName is preferred over ColumnName as in RENAME, and Count is
                            // passed as text.
                            var oldNameSplit = t.TransformationTyped!.OldName ?? t.TransformationTyped.ColumnName;
                            var countSplit = t.TransformationTyped?.Count.ToString();

                            var splitStr = _dataSetLocalizer.GetString("TextualTransformationGroupSplit", oldNameSplit, countSplit);
                            returnedData.Add(splitStr);
                            break;

                        case nameof(EtlTransformType.UNSPLIT):

                            // Both values come straight from the payload with no alias lookup.
                            var targetColumnName = t.TransformationTyped!.TargetDataColumnName;
                            var newNameUnsplit = t.TransformationTyped!.NewName;

                            var unsplitStr = _dataSetLocalizer.GetString("TextualTransformationGroupUnsplit", targetColumnName, newNameUnsplit);
                            returnedData.Add(unsplitStr);
                            break;

                        case nameof(EtlTransformType.UNIQUE):

                            // This uses the same alias lookup as CHANGE_TYPE, falling back to the
                            // raw column name when no field matches.
                            var uniqueField = dataSet.Fields.FirstOrDefault(f => f.ColumnName == t.TransformationTyped!.ColumnName);
                            var uniqueAlias = uniqueField != null ? uniqueField.ColumnAlias : t.TransformationTyped!.ColumnName;

                            var uniqueStr = _dataSetLocalizer.GetString("TextualTransformationGroupUnique", uniqueAlias);
                            returnedData.Add(uniqueStr);
                            break;

                        case nameof(EtlTransformType.UNPIVOT):

                            // Both messages below receive only this target column name.
                            var unpivotValueColumn = t.TransformationTyped!.TargetDataColumnName;

                            String unpivotStr;

                            // Only the unchecked mode gets its own message; every other mode shares
                            // the general one.
                            if (t.TransformationTyped?.TransformationMode == TransformationMode.@unchecked)
                            {
                                unpivotStr = _dataSetLocalizer.GetString("TextualTransformationGroupUnpivotDefault", unpivotValueColumn);
                            }
                            else
                            {
                                unpivotStr = _dataSetLocalizer.GetString("TextualTransformationGroupUnpivot", unpivotValueColumn);
                            }

                            returnedData.Add(unpivotStr);
                            break;

                        case nameof(EtlTransformType.FILL):

                            // OrderBy holds a column name here; its alias is shown, or an empty
                            // string when no field matches.
                            var fillColumn = dataSet.Fields.FirstOrDefault(f => f.ColumnName == t.TransformationTyped!.OrderBy);
                            var fillColumnName = fillColumn != null ? fillColumn.ColumnAlias : string.Empty;

                            // Maps each column name to its field alias and drops names without a
                            // field, so the sequence can be shorter than ColumnNames.
                            var columnsStrFill = t.TransformationTyped?.ColumnNames?.Select(x => dataSet.Fields.FirstOrDefault(f => f.ColumnName == x)?.ColumnAlias).Where(x => x != null);

                            // If any alias is missing, every column is shown by raw name instead,
                            // so the list never mixes aliases and names: with names ["a", "b"] and
                            // only "a" in Fields, 1 < 2 and the text becomes "a, b".
                            if (columnsStrFill.Count() < t.TransformationTyped?.ColumnNames?.Length)
                            {
                                columnsStrFill = t.TransformationTyped?.ColumnNames?.Select(x => x).Where(x => x != null);
                            }

                            // When ColumnNames is null the sequence is null, and the column part
                            // of the message is empty.
                            var columnsFillStr = columnsStrFill is not null ? string.Join(", ", columnsStrFill) : string.Empty;

                            // Any mode other than lag (fill down) is described as filling up.
                            var fillDirection = t.TransformationTyped!.TransformationMode == TransformationMode.lag ? _dataSetLocalizer.GetString("TextualTransformationGroupFillDown") : _dataSetLocalizer.GetString("TextualTransformationGroupFillUp");

                            var fillStr = _dataSetLocalizer.GetString("TextualTransformationGroupFill", columnsFillStr, fillDirection, fillColumnName);
                            returnedData.Add(fillStr);
                            break;

                        case nameof(EtlTransformType.GROUP_BY):

                            var columnsStrGroupBy = string.Join(", ", t.TransformationTyped?.ColumnNames ?? Array.Empty<string>());

                            // Each aggregate is shown as Function(Column), e.g. "Sum(Amount)", and
                            // a missing list becomes an empty string.
                            var newColumnsStrGroupBy = string.Join(", ", (t.TransformationTyped?.NewColumns ?? new List<TransformNewColumns>())
                                .Select(c => $"{c.AggregateFunction}({c.ColumnName})"));

                            var groupByStr = _dataSetLocalizer.GetString("TextualTransformationGroupBy", columnsStrGroupBy, newColumnsStrGroupBy);

                            returnedData.Add(groupByStr);
                            break;

                        case nameof(EtlTransformType.TRANSPOSE):

                            // Transposition is described by a fixed message with no arguments.
                            var transposeStr = _dataSetLocalizer.GetString("TextualTransformationTranspose");
                            returnedData.Add(transposeStr);
                            break;
                    };

                }
                catch (Exception ex)
                {
                    // The error is logged with the data set id only; the failing transformation's
                    // type and position are not included, and nothing is added for it.
                    _logger.LogError(ex, "An error occurred while build textual transformation. DataSetId: {id}", dataSet.Id);
                }
            }

            // The list holds only successful descriptions, in sort order; it is empty, not null,
            // when there are no transformations or all of them fail.
            return returnedData;
        }
    }
}
