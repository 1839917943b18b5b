/*
 * Renders a formula syntax tree as PlantUML mind-map text, one line per visited node, all
 * collected in a single shared StringBuilder. Each Visit overload writes only its own node: a run
 * of asterisks whose count equals node.Level, so depth in the tree becomes depth in the mind map,
 * then labels for that node kind, then a Uid taken from GetHashNode. None of the overloads visits
 * child nodes, so the order of lines is exactly the order in which the caller invokes Visit. Once
 * every node has been visited, GetPlantUMLString wraps the collected lines in the mind-map start
 * and end markers, with an optional title. The buffer is never cleared, so one instance serves one
 * tree.
 */
#nullable enable
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.Visitors
{
/// <summary>
/// Implements IASTTreeVisitor, partly explicitly: overloads declared as IASTTreeVisitor.Visit can
/// be called only through an interface-typed reference, while the public ones can also be called on
/// the class directly.
/// </summary>
public sealed class PlantUMLASTVisitor : IASTTreeVisitor
    {
        /// <summary>
        /// Receives every node line in visit order, and later receives the header and footer
        /// inserted by GetPlantUMLString; nothing resets it.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();

        public string GetPlantUMLString(string? title = null)
        {
            _sb.Insert(0, "@startmindmap" + Environment.NewLine);
            if (!string.IsNullOrEmpty(title))
                _sb.Insert(("@startmindmap" + Environment.NewLine).Length,
                    $"title: Formula is [ {title} ]{Environment.NewLine} ");
            // Inserting at the current length is an append; because AppendNodeLine already ends
            // each line with a newline, the leading newline here leaves one blank line before the
            // end marker.
            _sb.Insert(_sb.Length, Environment.NewLine + "@endmindmap");
            return _sb.ToString();
        }

        /// <summary>
        /// Every node line passes through here: the trailing spaces that most callers leave are
        /// trimmed, " Uid=" plus the node's hash is added, and AppendLine ends the line. The
        /// builder is returned, though only the VariableConstantExpressionASTNode overload uses the
        /// return value.
        /// </summary>
        private StringBuilder AppendNodeLine(ASTNode node, string text)
        {
            return _sb.AppendLine($"{text.TrimEnd()} Uid={node.GetHashNode()}");
        }

        /// <summary>
        /// Common format for statement nodes: asterisks for the level, the name of the
        /// StatementType enum value, then the node type. For a value that is not defined in the
        /// enum, Enum.GetName gives null, and interpolation prints null as nothing.
        /// </summary>
        private void AppendStatementString(StatementASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.StatementType)} {node.GetASTNodeType()}");
        }

        #region -------------- вершины ----------------

        /// <summary>
        /// Writes the entity's value pair as Item1|Item2. Example: at Level 2 with the pair
        /// ("A","B"), the line starts "** " followed by the primitive type name and ": A|B".
        /// </summary>
        void IASTTreeVisitor.Visit(SimpleEntityASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.Item1}|{node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Unlike the simple and distinct entity overloads, this one leaves out GetASTNodeType, so
        /// the line ends with the value pair and the Uid.
        /// </summary>
        public void Visit(SetEntityASTNode node)
        {
            AppendNodeLine(node, $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.Item1}|{node.Value.Item2} ");
        }

        void IASTTreeVisitor.Visit(DistinctEntityASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.Item1}|{node.Value.Item2} {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(NumberASTNode node)
        {
            // The number is formatted with InvariantCulture, so 3.5 is written as "3.5" even on a
            // thread whose culture uses a comma as the decimal separator.
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.ToString(CultureInfo.InvariantCulture)} {node.GetASTNodeType()} ");
        }


        void IASTTreeVisitor.Visit(StringASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Writes three lines for one node, all carrying the same Uid: a header at Level with the
        /// primitive and compare-value type names, then two lines one level deeper for the operator
        /// (Item1) and the value (Item2). In PlantUML mind-map syntax, an underscore after the
        /// asterisks draws those two entries without a box.
        /// </summary>
        public void Visit(CompareDateTimeValueAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            AppendNodeLine(node,
                $"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            AppendNodeLine(node, $"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Uses the same three-line layout as the date-time compare overload: a header, then
        /// operator and value one level deeper.
        /// </summary>
        public void Visit(CompareIntValueAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            AppendNodeLine(node,
                $"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            AppendNodeLine(node, $"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Uses the same three-line layout; here Item2 is interpolated with the current culture,
        /// not with the invariant culture used for NumberASTNode.
        /// </summary>
        public void Visit(CompareDoubleValueAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            AppendNodeLine(node,
                $"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            AppendNodeLine(node, $"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Uses the same three-line layout, with Item2 interpolated through its ToString.
        /// </summary>
        public void Visit(CompareVariableValueAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            AppendNodeLine(node,
                $"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            AppendNodeLine(node, $"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Uses the same three-line layout as the other compare-value overloads.
        /// </summary>
        public void Visit(CompareUnknownValueAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            AppendNodeLine(node,
                $"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            AppendNodeLine(node, $"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Writes the node's Value directly after the primitive type name on a single line.
        /// </summary>
        public void Visit(CompareOperatorAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Writes the operation primitive's Value on a single line, in the same form as the compare
        /// operator.
        /// </summary>
        public void Visit(MathOperationPrimitiveASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value} {node.GetASTNodeType()} ");
        }

        #endregion

        #region -------------- Базовый - выражения MathExpression ----------------

        /// <summary>
        /// The label "MathOperationASTNode." is fixed text, and the operator is formatted with
        /// InvariantCulture so the output does not vary with the thread culture.
        /// </summary>
        public void Visit(MathOperationExpressionASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} MathOperationASTNode.  Operator: {node.MathOperation.ToString(CultureInfo.InvariantCulture)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Math function nodes write only the ExpressionType name and the node type; this overload
        /// writes no operand data.
        /// </summary>
        public void Visit(MathCeilExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other math function overloads.
        /// </summary>
        public void Visit(MathFloorExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other math function overloads.
        /// </summary>
        public void Visit(MathRoundExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other math function overloads.
        /// </summary>
        public void Visit(MathModExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other math function overloads.
        /// </summary>
        public void Visit(MathFabsExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        #endregion

        #region -------------- Базовый - выражения StringExpressions  ----------------

        /// <summary>
        /// String function nodes use the same form as the math functions: only the ExpressionType
        /// name and the node type, with no argument values.
        /// </summary>
        public void Visit(StringLeftExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other string function overloads.
        /// </summary>
        public void Visit(StringRightExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other string function overloads.
        /// </summary>
        public void Visit(StringMidExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }


        /// <summary>
        /// Same single-line format as the other string function overloads.
        /// </summary>
        public void Visit(StringLtrimExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringRtrimExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringTrimExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringUpperExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringLowerExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringCapitalizeExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringLenExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringReplaceExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringSubfieldExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        #endregion

        #region -------------- Базовый - выражения DateExpression ----------------

        /// <summary>
        /// Date function nodes also write only the ExpressionType name and the node type; no dates
        /// or offsets are written.
        /// </summary>
        public void Visit(DateExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other date function overloads.
        /// </summary>
        public void Visit(TodayExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other date function overloads.
        /// </summary>
        public void Visit(AddMonthsExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(AddYearsExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(IntervalExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MakeDateExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(QuarterStartExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(QuarterEndExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(YearStartExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(YearEndExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MonthStartExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MonthEndExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        /// <summary>
        /// Same single-line format as the other date function overloads.
        /// </summary>
        public void Visit(NowExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        #endregion

        /// <summary>
        /// Uses the same single-line function format for the concat aggregation.
        /// </summary>
        public void Visit(ConcatAggregationFunctionASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }


        #region --------------- базовый ------------------

        /// <summary>
        /// The label " Ampersand : &amp; " is fixed; the node contributes only its level, its node
        /// type and its Uid.
        /// </summary>
        public void Visit(AmpersandOperationASTNode node)
        {
            AppendNodeLine(node,
                new string('*', node.Level)
                + " Ampersand : & "
                + node.GetASTNodeType()
                + " ");
        }

        #endregion


        #region ------------- выражения ----------------

        /// <summary>
        /// The label comes from the constant ExpressionASTNodeEnum.GetFieldSelection rather than
        /// from a property of the node, followed by the wrapped entity pair, the separator and
        /// MaxValues, separated by pipes. Example: pair ("A","B"), separator "," and MaxValues 5
        /// give "GetFieldSelection: A|B| , | 5".
        /// </summary>
        public void Visit(GetFieldSelectionExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(ExpressionASTNodeEnum.GetFieldSelection)}: {node.SimpleEntityASTNode.Value.Item1}|{node.SimpleEntityASTNode.Value.Item2}| {node.Separator} | {node.MaxValues} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Like the field-selection overload, but it writes only the entity pair under the constant
        /// GetSelectedCount name.
        /// </summary>
        public void Visit(GetSelectedCountExpressionAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(ExpressionASTNodeEnum.GetSelectedCount)}: {node.SimpleEntityASTNode.Value.Item1}|{node.SimpleEntityASTNode.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Writes a fixed label; the operands and operator are not written by this overload.
        /// </summary>
        public void Visit(CompareOperationAstNode node)
        {
            AppendNodeLine(node,
                new string('*', node.Level)
                + " CompareOperationAstNode "
                + node.GetASTNodeType()
                + " ");
        }

        /// <summary>
        /// The line is appended while the argument is evaluated, so it is already in the buffer
        /// when the method returns; the token takes no part in the output.
        /// </summary>
        public void Visit(VariableConstantExpressionASTNode node, CancellationToken cToken = default)
        {
            Task.FromResult(AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} {node.GetASTNodeType()} "));
        }

        /// <summary>
        /// Writes the ExpressionType name without the colon that the function overloads use.
        /// </summary>
        public void Visit(VariableTextExpressionASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} {node.GetASTNodeType()} ");
        }

        #endregion

        #region --------------------------- Итоговые выражения в операциях -------------------------------

        /// <summary>
        /// Statement nodes share the AppendStatementString format, so changing that helper changes
        /// all four.
        /// </summary>
        public void Visit(AggregateStatementWithFuncASTNode node)
        {
            AppendStatementString(node);
        }

        public void Visit(AggregateStatementWithOperationsASTNode node)
        {
            AppendStatementString(node);
        }

        void IASTTreeVisitor.Visit(EmbeddedStatementASTNode node)
        {
            AppendStatementString(node);
        }

        /// <summary>
        /// The identifier is "1" when the node is a OneFilterASTNode subtype and "$" for any other
        /// filter.
        /// </summary>
        void IASTTreeVisitor.Visit(FilterASTNode node)
        {
            // Checked with "is", so any subclass of OneFilterASTNode also gets "1".
            var id = node is OneFilterASTNode ? "1" : "$";

            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.StatementType)} {node.GetASTNodeType()} identifier:{id} ");
        }

        /// <summary>
        /// IsInclude true is shown as "(=)" and false as "(-=)", after the statement type name.
        /// </summary>
        void IASTTreeVisitor.Visit(FilterValuesAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.StatementType)}: ({(node.IsInclude ? "=" : "-=")}) {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(TotalASTNode node)
        {
            AppendStatementString(node);
        }

        #endregion

        #region -------------------------------- GardeBex -----------------------------------

        /// <summary>
        /// Writes a fixed label; no aggregate details are read from the node.
        /// </summary>
        public void Visit(AggregateStatementWithAggrGardeBexAstNode node)
        {
            AppendNodeLine(node,
                new string('*', node.Level)
                + " StatementAggrGardeBex "
                + node.GetASTNodeType()
                + " ");
        }

        /// <summary>
        /// Writes a fixed label in the same way as the aggregate statement overload above.
        /// </summary>
        public void Visit(AggrGardeBexStatementASTNode node)
        {
            AppendNodeLine(node,
                new string('*', node.Level)
                + " AggrGardeBex "
                + node.GetASTNodeType()
                + " ");
        }

        #endregion

        #region --------------------- выражения ----------------------------

        public void Visit(BoolFunctionASTNode node)
        {
            // The label "Is null check" is fixed, and EntityASTNode is written through its
            // ToString; the node type is not included.
            AppendNodeLine(node, $"{new string('*', node.Level)} Is null check {node.EntityASTNode} ");
        }

        /// <summary>
        /// Writes StatementType and TypeConstants, but not GetASTNodeType.
        /// </summary>
        public void Visit(ConstantsStatementASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.StatementType)} {node.TypeConstants} ");
        }



        /// <summary>
        /// Collection nodes write the name of their CollectionType followed by the node type.
        /// </summary>
        public void Visit(OperationsASTNode node)
        {
            AppendNodeLine(node, $"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same collection format as OperationsASTNode.
        /// </summary>
        void IASTTreeVisitor.Visit(AggregateStatementsASTNode node)
        {
            AppendNodeLine(node, $"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same collection format as OperationsASTNode.
        /// </summary>
        void IASTTreeVisitor.Visit(ComplexCompareASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same collection format as OperationsASTNode.
        /// </summary>
        void IASTTreeVisitor.Visit(EntitiesASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same collection format as OperationsASTNode.
        /// </summary>
        void IASTTreeVisitor.Visit(ValuesASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same collection format as OperationsASTNode.
        /// </summary>
        public void Visit(ArgumentsASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Joins the expression type and the logic type with "=", for example "And=..." when the
        /// ExpressionType name is "And".
        /// </summary>
        public void Visit(LogicAndExpressionASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}={Enum.GetName(node.LogicType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same "ExpressionType=LogicType" form as the AND overload.
        /// </summary>
        public void Visit(LogicOrExpressionASTNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}={Enum.GetName(node.LogicType)} {node.GetASTNodeType()} ");
        }

        public void Visit(OperationASTNode node)
        {
            // Writes only the ExpressionType name, without the node type.
            AppendNodeLine(node, new string('*', node.Level) + " " + Enum.GetName(node.ExpressionType) + " ");
        }

        void IASTTreeVisitor.Visit(AggregationFunctionASTNode node)
        {
            // The aggregate function is written through its ToString after the ExpressionType
            // name.
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.AggregateFunction} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// The if-family overloads write fixed labels; the condition and the results appear only
        /// when their own nodes are visited.
        /// </summary>
        public void Visit(IfFuncASTNode node)
        {
            AppendNodeLine(node, new string('*', node.Level) + " IfFuncASTNode " + node.GetASTNodeType() + " ");
        }

        /// <summary>
        /// Same fixed-label format as the other if-family overloads.
        /// </summary>
        public void Visit(IfResultASTNode node)
        {
            AppendNodeLine(node, new string('*', node.Level) + " IFResultASTNode " + node.GetASTNodeType() + " ");
        }

        /// <summary>
        /// Same fixed-label format as the other if-family overloads.
        /// </summary>
        public void Visit(IfConditionASTNode node)
        {
            AppendNodeLine(node,
                new string('*', node.Level) + " IfConditionASTNode " + node.GetASTNodeType() + " ");
        }

        /// <summary>
        /// Writes the ExpressionType name and the node type, without a colon.
        /// </summary>
        public void Visit(UnaryNegativeOperatorAstNode node)
        {
            AppendNodeLine(node,
                $"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same fixed-label format as the other if-family overloads.
        /// </summary>
        public void Visit(EmbeddedIfASTNode node)
        {
            AppendNodeLine(node, new string('*', node.Level) + " EmbeddedIfASTNode " + node.GetASTNodeType() + " ");
        }

        /// <summary>
        /// Same fixed-label format as the other if-family overloads.
        /// </summary>
        public void Visit(NotIfASTNode node)
        {
            AppendNodeLine(node, new string('*', node.Level) + " NotIfASTNode " + node.GetASTNodeType() + " ");
        }

        #endregion
    }
}
