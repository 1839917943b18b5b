/*
 * Models an aggregate statement that ends in a meta entity, e.g. COUNT(FIELD(x,y,z)) WHERE
 * var.pos_id=pos_id SAVE dt=month_id. The three-argument constructor chains to the two-argument
 * one, so the meta entity is added as a child before the aggregate statements. Access walks
 * Children in that order, and the hash covers only the statement kind.
 */
using System.IO.Hashing;
using Antlr4.Runtime.Misc;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет выражение вычисляющее агригариующие значения до агриагатной мета-сущность: COUNT(FIELD(x,y,z)) WHERE var.pos_id=pos_id SAVE dt=month_id;
    /// </summary>
    public sealed class AggregateStatementWithAggrGardeBexAstNode : AggregateStatementASTNode
    {
        /// <summary>
        /// Assigned only by the three-argument constructor; a node built from the meta entity alone
        /// keeps it null.
        /// </summary>
        public AggregateStatementsASTNode Statements { get;  }

        public AggrGardeBexStatementASTNode AggrGardeBexEntity { get; set; }

        /// <summary>
        /// The chained constructor runs first, so the meta entity becomes child 0 and Statements
        /// child 1.
        /// </summary>
        public AggregateStatementWithAggrGardeBexAstNode(AggregateStatementsASTNode statements, AggrGardeBexStatementASTNode aggrGardeBexEntity, int startPositionSymbol)
            : this(aggrGardeBexEntity, startPositionSymbol)
        {
            Statements = statements;
            AddChild(Statements);
        }


        public AggregateStatementWithAggrGardeBexAstNode(AggrGardeBexStatementASTNode aggrGardeBexEntity, int startPositionSymbol)
            : base(StatementASTNodeEnum.AggregateWithAggr, startPositionSymbol)
        {
            AggrGardeBexEntity = aggrGardeBexEntity;
            AddChild(AggrGardeBexEntity);
        }


        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        /// <summary>
        /// Only StatementType is hashed, so every node of this class gets the same value here
        /// whatever its children hold.
        /// </summary>
        protected override ulong HashFields() =>
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(StatementType)));

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);

            // Iterating Children rather than the properties makes the visit order the insertion
            // order: meta entity first, then statements.
            foreach (var item in Children)
                item?.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            if (other is AggregateStatementWithAggrGardeBexAstNode node)
            {
                // 1) сравним количество детей
                if (node.Children.Count != Children.Count)
                    return 0;

                // 2) сравним все дерево
                foreach (var o in Children)
                {
                    foreach (var i in node.Children)
                    {
                        if (o.CompareTo(i) == 0) return 0;
                    }
                }

                // Once every child pair has compared non-zero, the outcome is the Statements
                // comparison alone.
                return Statements.CompareTo(node.Statements);
            }

            return 0;
        }
    }
}
