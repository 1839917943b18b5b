/*
 * Turns two kinds of formula AST node into expression-property objects appended, in output order,
 * to the visitor's shared _propertiesList. The subfield visitor writes literal text fragments and
 * start/end wrapper markers around its delimiter and text children, which it visits with
 * Access(this) so their properties land between those markers. The concat-aggregation visitor
 * resolves fields through _formulasService, builds a hashed aggregate template, collects set
 * fields and filters, and then appends one of sixteen property classes, chosen by whether set
 * fields, filters, distinct and a sort weight apply. Both methods return early when
 * IsVisitedChildren reports the node's hash, and mark the node visited at the end, so each node
 * emits its properties once.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed partial class OldFormulaVisitor : ASTTreeVisitor
    {
        public override void Visit(StringSubfieldExpressionAstNode node)
        {
            // A node whose hash is already recorded as visited adds nothing, so shared subtrees
            // are not emitted twice.
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // With a subfield number n, the emitted text is if( n != toInt64(n), '-',
            // subfield(...)[toInt64(n)] ), so a non-whole number such as 2.5 differs from its
            // int64 conversion and yields '-' instead of an indexed element.
            if (node.SubfieldNumber != null)
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "if( "));

                // The list length is recorded before visiting the number so exactly the properties
                // the number child appends can be sliced off afterwards.
                var partLin1StartIndex = _propertiesList.Count;
                node.SubfieldNumber.Access(this);
                // The copied slice stays in place as the left side of the comparison and is
                // appended twice more, inside toInt64 and as the index, so the number child is
                // visited only once.
                var partLin1 = _propertiesList.Skip(partLin1StartIndex)
                    .ToList();

                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " != toInt64("));
                _propertiesList.AddRange(partLin1);
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "), '-', "));

                // From this marker up to the closing ")" the list holds the subfield call's
                // arguments: the delimiter first, then the text.
                _propertiesList.Add(default(StartSubfieldExpressionProperties));

                // A delimiter that is not a string literal is wrapped in to-string markers so any
                // typed expression reaches the call as text, while a string literal is emitted
                // unchanged.
                if (node.Delimeter.GetASTNodeType() != ASTNodeType.String)
                {
                    _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));

                    node.Delimeter.Access(this);

                    _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
                }
                else
                {
                    node.Delimeter.Access(this);
                }

                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

                // The text argument sits between assume-not-null markers, whatever its node type.
                _propertiesList.Add(new AssumeNotNullFunctionExpressionProperties(node.Level));

                // Same string-or-convert rule as for the delimiter, applied to the text being
                // split.
                if (node.Text.GetASTNodeType() != ASTNodeType.String)
                {
                    _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));

                    node.Text.Access(this);

                    _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
                }
                else
                {
                    node.Text.Access(this);
                }

                _propertiesList.Add(new EndAssumeNotNullFunctionExpressionProperties(node.Level));

                // The first ")" closes the subfield call, the bracketed toInt64(n) selects the
                // element, and the last ")" closes the if opened above.
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "["));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "toInt64("));
                _propertiesList.AddRange(partLin1);
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "]"));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
            }
            else
            {
                // Without a subfield number no conditional is emitted and the element at index 1
                // is always taken.
                _propertiesList.Add(default(StartSubfieldExpressionProperties));

                if (node.Delimeter.GetASTNodeType() != ASTNodeType.String)
                {
                    _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));

                    node.Delimeter.Access(this);

                    _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
                }
                else
                {
                    node.Delimeter.Access(this);
                }

                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

                _propertiesList.Add(new AssumeNotNullFunctionExpressionProperties(node.Level));

                if (node.Text.GetASTNodeType() != ASTNodeType.String)
                {
                    _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));

                    node.Text.Access(this);

                    _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
                }
                else
                {
                    node.Text.Access(this);
                }

                _propertiesList.Add(new EndAssumeNotNullFunctionExpressionProperties(node.Level));

                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "["));
                // The index is the fixed literal 1, emitted as a number property rather than as
                // text.
                _propertiesList.Add(new NumberExpressionProperties(node.Level, "1"));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "]"));
            }

            // Only the node's own hash is marked here; its children are reached through Access
            // above.
            MarkNodeAsVisited(node.GetHashNode());
        }

        public override void Visit(ConcatAggregationFunctionASTNode node)
        {
            // The trace scope is disposed when the method exits, so it also covers the early
            // return below.
            using var _ = _traceLogger.DeriveTraceEventsLogScope("Visit ConcatAggregationFunctionASTNode", null);

            // Aggregates already emitted for this hash are skipped entirely.
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // The tuple items are passed to GetField in reverse order (Item2, then Item1) together
            // with the app id; Total entities and the sort weight are resolved the same way.
            var item = _formulasService.GetField(node.StringArgument.Value.Item2, node.StringArgument.Value.Item1,
                _appId);
            // A null pattern becomes an empty string, so the template is still built.
            var fieldHashStr = NamingHelper.GetFieldIdInFormulaPattern(item.Id) ?? string.Empty;

            // The key hashes the node with its children, so the same aggregate over the same
            // arguments gets the same key.
            var key = node.GetHashNodeWithChildren();

            string funcName = "groupConcat";

            var delimiterTemp = string.Empty;

            // A string literal is used as written, a number through ToString, and a variable is
            // visited first so its constant value is stored in _variableConstValue before being
            // read back by its hash; any other delimiter node leaves the delimiter empty.
            if (node.Delimiter is StringASTNode stringDelimiter)
            {
                delimiterTemp = stringDelimiter.Value;
            }
            else if (node.Delimiter is NumberASTNode numberDelimiter)
            {
                delimiterTemp = numberDelimiter.Value.ToString();
            }
            else if (node.Delimiter is VariableExpressionASTNode variableDelimiter)
            {
                variableDelimiter.Access(this);
                delimiterTemp = _variableConstValue[variableDelimiter.GetHashNodeWithChildren()];
            }

            // The delimiter is escaped by the builder for the current data source type before it
            // is placed inside single quotes in the template.
            var delimiter =
                (string)SqlExpressionBuilderFactory.GetSqlExpressionBuilder(_dataSourceType).EscapeString(delimiterTemp);

            // Each branch yields a literal {0} placeholder for the field: "{{{0}}}" is brace, the
            // interpolated 0, brace, and "{{0}}" is the escaped text. With delimiter ", " the
            // results are "arrayStringConcat(arrayDistinct(groupArray({0})),', ')" for distinct
            // with a sort weight, "groupConcat(', ')(DISTINCT {0})" for distinct alone, and
            // "groupConcat(', ')({0})" otherwise.
            var textTemplate = node.Distinct && node.SortWeight != null
                ? $"arrayStringConcat(arrayDistinct(groupArray({{{0}}})),'{delimiter}')"
                : node.Distinct
                    ? $"{funcName}('{delimiter}')(DISTINCT {{0}})"
                    : $"{funcName}('{delimiter}')({{0}})";

            var textExpressionProperties = new AggregateExpression(fieldHashStr, textTemplate);

            // The first 10 characters of the hash of the expression's string form become its
            // identifier, so equal templates over the same field share it.
            var expressionHashStr = CryptographyHelper.GetHash(textExpressionProperties.ToString())
                .Substring(0, 10);

            // The list always holds just the concatenated field.
            List<DataSetFieldDTO> allDistinctExpression = [item];

            List<KeyValuePair<int, string>> setFields = new();

            List<int> filters = new();

            List<List<DataConfigItem>> filtersByFields = new();

            // Flags start at the default and are only changed by ProcessFilterStatement through
            // ref.
            Identifiers flags = default;

            DataSetFieldDTO sortWeightDTO = default;

            // The sort weight field is resolved only when the node has one; otherwise it stays
            // default, and the branches below test that to pick a sort-weight variant.
            if (node.SortWeight != null)
            {
                sortWeightDTO = _formulasService.GetField(node.SortWeight.Value.Item2, node.SortWeight.Value.Item1,
                    _appId);
            }

            // Total entities are mapped from resolved field id to the entity's Item2. ToDictionary
            // throws on two entities resolving to the same id, and a null Entities or Items makes
            // setFields null.
            if (node.Total != null)
            {
                setFields = node.Total
                    .Entities?
                    .Items?
                    .Select(x =>
                    {
                        var d = _formulasService.GetField(x.Value.Item2, x.Value.Item1, _appId);
                        return new
                        {
                            key = d.Id,
                            value = x.Value.Item2
                        };
                    })
                    .ToDictionary(k => k.key, e => e.value)
                    .ToList();
            }

            // Only FilterASTNode items feed filters, filtersByFields and flags; other
            // set-expression items are ignored.
            if (node.SetExpression != null)
            {
                foreach (var statement in node.SetExpression.Items.OfType<FilterASTNode>())
                {
                    ProcessFilterStatement(statement, ref flags, filtersByFields, filters);
                }
            }

            // Because && binds tighter than ||, this is true for a non-empty setFields or for any
            // non-null Total, even one with no items.
            bool existSetAnalysis = setFields is not null && setFields.Count > 0 || node.Total is not null;

            // True when any filter list was filled or the flags equal Identifiers._1.
            bool existTotal = filters.Count > 0 ||
                              filtersByFields.Count > 0 ||
                              flags == Identifiers._1;

            // Both conditions true selects the classes that take set fields and filters together;
            // for example, distinct with a sort weight selects
            // DistinctConcatSortWeightSetAnalysisAndTotalExpressionProperties.
            if (existSetAnalysis && existTotal)
            {
                if (node.Distinct)
                {
                    // The sort-weight variants read node.SortType with .Value, so a node with a
                    // sort weight must also carry a sort type or this throws.
                    if (sortWeightDTO != default)
                    {
                        _propertiesList.Add(new DistinctConcatSortWeightSetAnalysisAndTotalExpressionProperties(
                            node.Level,
                            expressionHashStr,
                            textExpressionProperties,
                            key,
                            setFields,
                            filters,
                            flags,
                            filtersByFields,
                            node.SortType!.Value,
                            sortWeightDTO,
                            allDistinctExpression,
                            delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(
                            new DistinctConcatSetAnalysisAndTotalExpressionProperties(node.Level, expressionHashStr,
                                textExpressionProperties, key, setFields, filters, flags, filtersByFields,
                                allDistinctExpression, delimiter));
                    }
                }
                else
                {
                    // This non-distinct branch tests node.SortWeight, while the others test the
                    // resolved sortWeightDTO.
                    if (node.SortWeight != null)
                    {
                        _propertiesList.Add(new ConcatSortWeightSetAnalysisAndTotalExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, setFields, filters, flags,
                            filtersByFields, node.SortType.Value, sortWeightDTO, allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new ConcatSetAnalysisAndTotalExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, setFields, filters, flags,
                            filtersByFields, allDistinctExpression, delimiter));
                    }
                }
            }
            else if (existSetAnalysis)
            {
                if (node.Distinct)
                {
                    if (sortWeightDTO != default)
                    {
                        _propertiesList.Add(new DistinctConcatSortWeightTotalExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, setFields, node.SortType.Value,
                            sortWeightDTO, allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new DistinctConcatTotalExpressionProperties(node.Level, expressionHashStr,
                            textExpressionProperties, key, setFields, allDistinctExpression, delimiter));
                    }
                }
                else
                {
                    if (sortWeightDTO != default)
                    {
                        // This constructor takes sortWeightDTO before the sort type, the reverse
                        // of the other sort-weight classes.
                        _propertiesList.Add(new ConcatSortWeightTotalExpressionProperties(node.Level, expressionHashStr,
                            textExpressionProperties, key, setFields, sortWeightDTO, node.SortType.Value,
                            allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new ConcatTotalExpressionProperties(node.Level, expressionHashStr,
                            textExpressionProperties, key, setFields, allDistinctExpression, delimiter));
                    }
                }
            }
            else if (existTotal)
            {
                if (node.Distinct)
                {
                    if (sortWeightDTO != default)
                    {
                        _propertiesList.Add(new DistinctSortWeightConcatSetAnalysisExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, filters, flags, filtersByFields,
                            node.SortType.Value, sortWeightDTO, allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new DistinctConcatSetAnalysisExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, filters, flags, filtersByFields,
                            allDistinctExpression, delimiter));
                    }
                }
                else
                {
                    if (sortWeightDTO != default)
                    {
                        _propertiesList.Add(new ConcatSortWeightSetAnalysisExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, filters, flags, filtersByFields,
                            node.SortType.Value, sortWeightDTO, allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new ConcatSetAnalysisExpressionProperties(node.Level, expressionHashStr,
                            textExpressionProperties, key, filters, flags, filtersByFields, allDistinctExpression,
                            delimiter));
                    }
                }
            }
            else
            {
                if (node.Distinct)
                {
                    if (sortWeightDTO != default)
                    {
                        _propertiesList.Add(new DistinctSortWeightConcatSimpleExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, node.SortType.Value, sortWeightDTO,
                            allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new DistinctConcatSimpleExpressionProperties(node.Level, expressionHashStr,
                            textExpressionProperties, key, allDistinctExpression, delimiter));
                    }
                }
                else
                {
                    if (sortWeightDTO != default)
                    {
                        _propertiesList.Add(new ConcatSortWeightSimpleExpressionProperties(node.Level,
                            expressionHashStr, textExpressionProperties, key, node.SortType.Value, sortWeightDTO,
                            allDistinctExpression, delimiter));
                    }
                    else
                    {
                        _propertiesList.Add(new ConcatSimpleExpressionProperties(node.Level, expressionHashStr,
                            textExpressionProperties, key, allDistinctExpression, delimiter));
                    }
                }
            }

            // Both the node and the hash of its children are marked, so children are also recorded
            // as visited.
            MarkNodeAsVisited(node.GetHashNode());
            MarkNodeAsVisited(ASTNodeTreeHelper.GetChildrenNodeHash(node));
        }
    }
}
