/*
 * Models the $ filter form. It shares storage and traversal with its abstract filter base and adds
 * only its own comparison.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет все:0 .. *
    /// </summary>
    public sealed class DollarFilterASTNode : FilterASTNode
    {
        public DollarFilterASTNode(SetEntityASTNode entity, int startPositionSymbol, FilterValuesAstNode? filterValues = null)
            : base(entity, startPositionSymbol, filterValues)
        {
        }

        /// <summary>
        /// Builds a filter with neither entity nor values, so it has no children.
        /// </summary>
        public DollarFilterASTNode(int startPositionSymbol)
            : base(null, startPositionSymbol) { }

        public override int CompareTo(IASTNode? other)
        {
            if (other is DollarFilterASTNode node)
            {
                // The child count differs when only one side carries filter values or an entity,
                // e.g. 2 versus 1, which rejects the match early.
                if (Children.Count != other.Children.Count)
                    return 0;
                
                // Two absent entities count as equal; otherwise this entity must compare as 1.
                bool second = (Entity == null && node.Entity == null) || Entity?.CompareTo(node.Entity) == 1;

                // Values present on one side only mean no match. Values absent on both sides leave
                // the entity result as the answer.
                if (FilterValues != null && node.FilterValues != null)
                    second = second && (FilterValues.CompareTo(node.FilterValues) == 1);
                else if ((FilterValues != null && node.FilterValues == null) || (FilterValues == null && node.FilterValues != null))
                    return 0;
                
                return second ? 1 : 0;
            }

            return 0;
        }
    }
}
