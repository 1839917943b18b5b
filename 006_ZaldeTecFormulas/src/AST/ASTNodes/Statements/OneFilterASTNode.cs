/*
 * Models the filter form with one-to-one value selection. It reuses the abstract filter base for
 * storage and traversal and defines only its comparison, which, unlike the $ form, checks no child
 * count.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет все:* = ontly *
    /// </summary>
    public sealed class OneFilterASTNode : FilterASTNode
    {
        public OneFilterASTNode(SetEntityASTNode entity, int startPositionSymbol, FilterValuesAstNode? filterValues = null)
            : base(entity, startPositionSymbol, filterValues)
        {
        }

        /// <summary>
        /// Creates a filter without entity or values, which then matches another empty one.
        /// </summary>
        public OneFilterASTNode(int startPositionSymbol)
            : base(null, startPositionSymbol) { }

        public override int CompareTo(IASTNode? other)
        {
            if (other is OneFilterASTNode node)
            {
                bool first;
                // When only one side has an entity, the null-conditional result is not 1, so first
                // becomes false.
                if (Entity != null || node.Entity != null)
                    first = Entity?.CompareTo(node.Entity) == 1;
                else
                    first = true;

                bool second;
                if (FilterValues != null || node.FilterValues != null)
                    second = FilterValues?.CompareTo(node.FilterValues) == 1;
                else
                    second = true;

                // Both the entity and the values must match; a part absent on both sides counts as
                // matching.
                return (first && second) ? 1 : 0;
            }

            return 0;
        }
    }
}
