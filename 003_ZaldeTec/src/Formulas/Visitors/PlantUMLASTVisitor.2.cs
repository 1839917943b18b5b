/*
 * Renders a formula syntax tree as the text of a PlantUML mind map. Each Visit overload writes
 * only the node it is given into the shared _sb buffer. Most write one line; the compare-value
 * nodes write three. The node's Level becomes a run of asterisks, which sets the node's depth in
 * the map. No Visit method reaches child nodes, so whatever walks the tree must call them parent
 * before child for the lines to nest correctly. After the walk, GetPlantUMLString wraps the
 * collected lines in start and end markers, can add a title, and returns the whole text.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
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
    /// Some overloads are explicit interface implementations and can only be reached through an
    /// IASTTreeVisitor reference; the public ones can also be called on the class directly. Output
    /// order always equals call order, because every method only appends.
    /// </summary>
    public sealed class PlantUMLASTVisitor : IASTTreeVisitor
    {
        /// <summary>
        /// Collects every line written by the Visit methods for one tree. It is never cleared, so a
        /// second tree visited with the same instance ends up in the same map.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder();

        /// <summary>
        /// Edits _sb in place and returns the result. The markers and title are inserted into the
        /// buffer itself, so call this once after the whole tree has been visited. Each further
        /// call wraps the existing text again.
        /// </summary>
        public string GetPlantUMLString(string title = null)
        {
            // Inserting at index 0 puts the start marker before node lines that were appended
            // earlier; with no visits, the result is just the two markers.
            _sb.Insert(0, "@startmindmap" + Environment.NewLine);

            // The title goes right after the start marker. Its index is the marker's length plus
            // the newline: 13 + 2 = 15 where NewLine is CR LF, or 14 where it is LF. A null or
            // empty title adds nothing.
            if (!string.IsNullOrEmpty(title))
                _sb.Insert(("@startmindmap" + Environment.NewLine).Length, $"title: Formula is [ {title} ]{Environment.NewLine} ");

            // Inserting at _sb.Length is the same as appending. The leading newline is added after
            // the last node line, which AppendLine has already ended with its own newline.
            _sb.Insert(_sb.Length, Environment.NewLine + "@endmindmap");

            return _sb.ToString();
        }

        /// <summary>
        /// Shared by the statement visits that need no extra detail. It writes depth stars, the
        /// statement type name, the node type and a Uid from GetHashNode. Example: a node with
        /// Level 3 gives "*** " followed by those three parts. Enum.GetName returns null for a
        /// value with no named member, and null prints as empty text inside the interpolation.
        /// </summary>
        private void AppendStatementString(StatementASTNode node)
        {
            _sb.AppendLine(
                $"{new string('*', node.Level)} " +
                $"{Enum.GetName(node.StatementType)} " +
                $"{node.GetASTNodeType()} " +
                $"Uid={node.GetHashNode()}");
        }

        #region Entities

        /// <summary>
        /// Entity nodes print their Value tuple as Item1|Item2. A Level of 0 yields no stars, so
        /// the line starts with a space, and a negative Level makes the string constructor throw.
        /// </summary>
        void IASTTreeVisitor.Visit(SimpleEntityASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.Item1}|{node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same layout as the simple and distinct entity lines, but without the node-type suffix.
        /// </summary>
        public void Visit(SetEntityASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.Item1}|{node.Value.Item2} ");
        }

        void IASTTreeVisitor.Visit(DistinctEntityASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.Item1}|{node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// InvariantCulture keeps the decimal point as '.', whatever the current thread culture is.
        /// For example, 2.5 never becomes "2,5" in the diagram.
        /// </summary>
        void IASTTreeVisitor.Visit(NumberASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value.ToString(CultureInfo.InvariantCulture)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// The string value is written as is, so any line break inside it splits the diagram line.
        /// </summary>
        void IASTTreeVisitor.Visit(StringASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value} {node.GetASTNodeType()} ");
        }

        #endregion

        #region CompareValue

        /// <summary>
        /// Writes three lines: a header at the node's own depth, then the operator (Value.Item1)
        /// and the operand (Value.Item2) one level deeper. With Level 2 the children start with
        /// "***_".
        /// </summary>
        public void Visit(CompareDateTimeValueAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            // In PlantUML mind map syntax, the underscore after the stars draws the entry without
            // a box. Level + 1 makes these two lines children of the header line just above.
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same three-line layout as the date-time comparison; only the node type in the signature
        /// differs.
        /// </summary>
        public void Visit(CompareIntValueAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same three-line layout; the operand in Item2 is printed by its ToString.
        /// </summary>
        public void Visit(CompareVariableValueAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Same three-line layout, used for comparisons whose value type is the unknown kind.
        /// </summary>
        public void Visit(CompareUnknownValueAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)} - {Enum.GetName(node.CompareValueType)} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ operator: {node.Value.Item1} {node.GetASTNodeType()} ");
            _sb.AppendLine($"{new string('*', node.Level + 1)}_ value: {node.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// A standalone comparison operator is a single line: the primitive type name and the
        /// operator value.
        /// </summary>
        public void Visit(CompareOperatorAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value} {node.GetASTNodeType()} ");
        }

        #endregion


        /// <summary>
        /// Prints the operator held by a math primitive, together with its primitive type name.
        /// </summary>
        public void Visit(MathOperationPrimitiveASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.PrimitiveType)}: {node.Value} {node.GetASTNodeType()} ");
        }


        #region Math

        /// <summary>
        /// The operator is formatted with InvariantCulture, so the text is the same in every
        /// locale. The label is fixed text rather than an enum name.
        /// </summary>
        public void Visit(MathOperationExpressionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} MathOperationASTNode.  Operator: {node.MathOperation.ToString(CultureInfo.InvariantCulture)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// This and the following math function visits print only the expression type name and the
        /// node type. Arguments appear as separate child lines, written when the walker visits
        /// those children.
        /// </summary>
        public void Visit(MathCeilExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MathFloorExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MathRoundExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MathModExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MathFabsExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        #endregion

        #region String

        /// <summary>
        /// The string function visits share the same one-line form as the math functions. Arguments
        /// such as lengths or positions are not printed here; only their own child lines show them.
        /// </summary>
        public void Visit(StringLeftExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringRightExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringMidExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringLtrimExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringRtrimExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringTrimExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringUpperExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringLowerExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringCapitalizeExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringLenExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringReplaceExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(StringSubfieldExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        #endregion

        #region DateTime

        /// <summary>
        /// The date function visits (date construction, today, now, month, quarter and year bounds,
        /// adding months or years, intervals) all print just the expression type name and the node
        /// type.
        /// </summary>
        public void Visit(DateExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(TodayExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(AddMonthsExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }
        public void Visit(AddYearsExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(IntervalExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MakeDateExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(QuarterStartExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }
        public void Visit(QuarterEndExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(YearStartExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(YearEndExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MonthStartExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(MonthEndExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        public void Visit(NowExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }

        #endregion

        /// <summary>
        /// The concatenation aggregate uses the same name-and-type line as the function visits.
        /// </summary>
        public void Visit(ConcatAggregationFunctionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.GetASTNodeType()}");
        }


        /// <summary>
        /// The ampersand operator has no enum name here, so the label is fixed text with a literal
        /// "&amp;".
        /// </summary>
        public void Visit(AmpersandOperationASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} Ampersand : & {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// The label comes from a fixed enum member, not from the node. The fields are then printed
        /// in order, separated by '|': the selected entity's Item1 and Item2, the separator, and
        /// the maximum number of values.
        /// </summary>
        public void Visit(GetFieldSelectionExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(ExpressionASTNodeEnum.GetFieldSelection)}: {node.SimpleEntityASTNode.Value.Item1}|{node.SimpleEntityASTNode.Value.Item2}| {node.Separator} | {node.MaxValues} {node.GetASTNodeType()} ");

        }

        /// <summary>
        /// The label is again a fixed enum member. Only the entity's two parts are printed after
        /// it.
        /// </summary>
        public void Visit(GetSelectedCountExpressionAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(ExpressionASTNodeEnum.GetSelectedCountsPerPage)}: {node.SimpleEntityASTNode.Value.Item1}|{node.SimpleEntityASTNode.Value.Item2} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Fixed label; the operands and operator appear as child lines when the walker visits
        /// them.
        /// </summary>
        public void Visit(CompareOperationAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} CompareOperationAstNode {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Prints the expression type name and the node type at the node's depth.
        /// </summary>
        public void Visit(VariableConstantExpressionASTNode node, CancellationToken cToken = default)
        {
            // AppendLine returns the builder itself; the discard only makes it explicit that the
            // return value is not used.
            _ = _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} {node.GetASTNodeType()} ");
        }

        public void Visit(VariableTextExpressionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} {node.GetASTNodeType()} ");
        }

        #region Statements

        /// <summary>
        /// The aggregate statement forms share the common statement line built by
        /// AppendStatementString, including the Uid.
        /// </summary>
        public void Visit(AggregateStatementWithFuncASTNode node)
        {
            AppendStatementString(node);

        }

        public void Visit(AggregateStatementWithOperationsASTNode node)
        {
            AppendStatementString(node);
        }

        /// <summary>
        /// The embedded statement also uses the common statement line; it is reachable only through
        /// the interface.
        /// </summary>
        void IASTTreeVisitor.Visit(EmbeddedStatementASTNode node)
        {
            AppendStatementString(node);
        }

        /// <summary>
        /// Marks the filter kind in the line. OneFilterASTNode prints identifier "1"; any other
        /// filter node prints "$".
        /// </summary>
        void IASTTreeVisitor.Visit(FilterASTNode node)
        {
            // The type test also matches any subclass of OneFilterASTNode, so such nodes print "1"
            // as well.
            string isFilterOne = node is OneFilterASTNode
                ? "1"
                : "$";

            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.StatementType)} {node.GetASTNodeType()} identifier:{isFilterOne} ");
        }

        /// <summary>
        /// Shows the filter direction in parentheses: "=" when IsInclude is true, "-=" when it is
        /// false.
        /// </summary>
        void IASTTreeVisitor.Visit(FilterValuesAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.StatementType)}: ({(node.IsInclude ? "=" : "-=")}) {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(TotalASTNode node)
        {
            AppendStatementString(node);
        }

        /// <summary>
        /// Fixed label for an aggregate statement that holds an AggrGardeBex part; no Uid is
        /// printed, unlike the common statement line.
        /// </summary>
        public void Visit(AggregateStatementWithAggrGardeBexAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} StatementAggrGardeBex {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Fixed label for the AggrGardeBex statement itself.
        /// </summary>
        public void Visit(AggrGardeBexStatementASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} AggrGardeBex {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// The fixed label reads as a null check, followed by EntityASTNode printed through its
        /// ToString.
        /// </summary>
        public void Visit(BoolFunctionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} Is null check {node.EntityASTNode} ");
        }

        /// <summary>
        /// Prints the statement type name and TypeConstants. The node type is not added.
        /// </summary>
        public void Visit(ConstantsStatementASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.StatementType)} {node.TypeConstants} ");
        }

        #endregion

        #region Collections

        /// <summary>
        /// Each collection node prints its collection type name and node type. Its members follow
        /// as deeper lines when the walker visits them.
        /// </summary>
        public void Visit(OperationsASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(AggregateStatementsASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(ComplexCompareASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(EntitiesASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        void IASTTreeVisitor.Visit(ValuesASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        public void Visit(ArgumentsASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.CollectionType)} {node.GetASTNodeType()} ");
        }

        #endregion

        #region LogicOperations

        /// <summary>
        /// Prints the expression type and the logic type joined by '='. This lets an AND node and
        /// an OR node be told apart in the map.
        /// </summary>
        public void Visit(LogicAndExpressionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}={Enum.GetName(node.LogicType)} {node.GetASTNodeType()} ");
        }

        public void Visit(LogicOrExpressionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}={Enum.GetName(node.LogicType)} {node.GetASTNodeType()} ");
        }

        #endregion

        /// <summary>
        /// Only the expression type name is printed, with no node-type suffix.
        /// </summary>
        public void Visit(OperationASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} ");
        }

        /// <summary>
        /// Adds the aggregate function between the expression type name and the node type.
        /// </summary>
        void IASTTreeVisitor.Visit(AggregationFunctionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)}: {node.AggregateFunction} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// The If-related visits print a fixed label plus the node type. Condition and result
        /// branches become separate child lines as the walker reaches them.
        /// </summary>
        public void Visit(IfFuncASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} IfFuncASTNode {node.GetASTNodeType()} ");
        }

        public void Visit(IfResultASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} IFResultASTNode {node.GetASTNodeType()} ");
        }


        public void Visit(IfConditionASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} IfConditionASTNode {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Prints the expression type name and node type for a unary minus; the negated operand
        /// follows one level deeper.
        /// </summary>
        public void Visit(UnaryNegativeOperatorAstNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} {Enum.GetName(node.ExpressionType)} {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Fixed label for an If that is nested inside another expression.
        /// </summary>
        public void Visit(EmbeddedIfASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} EmbeddedIfASTNode {node.GetASTNodeType()} ");
        }

        /// <summary>
        /// Fixed label for the negated If form, followed by the node type.
        /// </summary>
        public void Visit(NotIfASTNode node)
        {
            _sb.AppendLine($"{new string('*', node.Level)} NotIfASTNode {node.GetASTNodeType()} ");
        }
    }
}
