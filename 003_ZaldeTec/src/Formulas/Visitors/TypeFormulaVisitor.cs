/*
 * Works out the result type of formula syntax-tree nodes for variables, plain field references and
 * aggregations. Field types come from the injected delegate, while a variable's text is parsed
 * into its own tree and typed recursively. Aggregate results follow the upper-cased function name,
 * falling back to the aggregated field's type. Lookup failures on plain fields are rethrown as
 * formula-specific exceptions carrying the entity or dataset.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Generators;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;

namespace ZaldeTec.Formulas.Visitors
{
    /// <summary>
    /// Посетитель формул для получения их типа
    /// </summary>
    public sealed class TypeFormulaVisitor : ASTNodeTypeVisitor
    {
        /// <summary>
        /// Resolves a field's type from two strings and is called synchronously by both entity
        /// overloads.
        /// </summary>
        Func<string, string, ASTNodeType> _getFieldTypeAsync;
        /// <summary>
        /// Variable source texts keyed by name plus the suffix _variable; a variable Rate is stored
        /// under Rate_variable.
        /// </summary>
        IDictionary<string, string> _variables;
        IDictionary<string, string> _publicFormulas;
        IStringLocalizer _localizer;

        public TypeFormulaVisitor(Func<string, string, ASTNodeType> getFieldTypeAsync,
            IDictionary<string, string> variables, IDictionary<string, string> publicFormulas, IStringLocalizer localizer)
        {
            _getFieldTypeAsync = getFieldTypeAsync;
            _variables = variables;
            _localizer = localizer;
            _publicFormulas = publicFormulas;
        }

        /// <inheritdoc />
        public override ASTNodeType GetASTNodeType(VariableExpressionASTNode node)
        {
            if (_variables.TryGetValue($"{node.Name}_variable", out var variableValue))
            {
                var root = new FormulaGenerator(null, _variables, _publicFormulas, null).GetTree(variableValue, this);
                // The nested tree is typed by a fresh visitor sharing the same delegate and
                // dictionaries, so a variable that refers to another variable resolves through the
                // same lookups.
                root.SetTypeVisitor(new TypeFormulaVisitor(_getFieldTypeAsync, _variables, _publicFormulas, _localizer));

                return root.GetASTNodeType();
            }
            else
            {
                // An unknown variable has no entity, so the exception carries (null, null).
                throw new FormulaNotFoundEntityException($"Не найдена переменная $({node.Name})", (null, null));
            }
        }

        /// <inheritdoc />
        public override ASTNodeType GetASTNodeType(SimpleEntityASTNode node)
        {
            try
            {
                // The tuple items are passed in reverse order, Item2 first and then Item1.
                return _getFieldTypeAsync(node.Value.Item2, node.Value.Item1);
            }
            catch (FieldNotFoundException)
            {
                throw new FormulaNotFoundEntityException($"Не найдено поле '{node.Value.Item1}'[{node.Value.Item2}]", node.Value);
            }
            catch (DataSetNotFoundException)
            {
                throw new FormulaNotFoundDatasetException($"Не найден набор '{node.Value.Item1}'", node.Value.Item1);
            }
        }

        /// <inheritdoc />
        public override ASTNodeType GetASTNodeType(AggregationFunctionASTNode node)
        {
            // Matching is case-insensitive: avg gives Numeric and Count gives Int whatever the
            // argument, while any other function, such as SUM, takes the inner statement's type.
            ASTNodeType fieldType = node.Statement switch
            {
                _ when node.AggregateFunction.ToUpper() == "AVG" => ASTNodeType.Numeric,
                _ when node.AggregateFunction.ToUpper() == "COUNT" => ASTNodeType.Int,
                _ => node.Statement.GetASTNodeType(),
            };

            return fieldType;
        }

        /// <inheritdoc />
        public override ASTNodeType GetASTNodeType(AggregateStatementWithFuncASTNode node)
        {
            // This lookup runs before the switch and is not wrapped, so a missing field surfaces
            // here as the delegate's own exception rather than a formula exception.
            ASTNodeType fieldType = _getFieldTypeAsync(node.Entity.Value.Item2, node.Entity.Value.Item1);

            ASTNodeType functionType;
            // With no parent the name is empty, which falls to default and returns the field type.
            switch ((node.Parent != null ? (node.Parent as AggregationFunctionASTNode).AggregateFunction : string.Empty).ToUpper())
            {
                case "AVG":
                    functionType = ASTNodeType.Numeric;
                    break;

                case "COUNT":
                    functionType = ASTNodeType.Int;
                    break;

                case "MAX":
                case "MIN":
                    // Both branches end in the field type: a String field returns String here,
                    // while an Int field yields None and then falls back to Int below.
                    if (fieldType == ASTNodeType.String) functionType = fieldType;
                    else if (fieldType == ASTNodeType.Date) functionType = fieldType;
                    else if (fieldType == ASTNodeType.DateTime) functionType = fieldType;
                    else if (fieldType == ASTNodeType.Time) functionType = fieldType;
                    else functionType = ASTNodeType.None;

                    break;

                case "GETSELECTEDCOUNT":
                    functionType = ASTNodeType.Numeric;
                    break;

                case "GETFIELDSELECTION":
                    functionType = ASTNodeType.String;
                    break;

                default:
                    functionType = ASTNodeType.None;
                    break;
            }

            // None means no override, so COUNT over a String field returns Int, and an unknown
            // function returns the field's own type.
            return functionType != ASTNodeType.None ? functionType : fieldType;
        }
    }
}
