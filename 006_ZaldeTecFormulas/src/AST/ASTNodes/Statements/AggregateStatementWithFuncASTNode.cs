/*
 * Models an aggregate statement with a function, e.g. COUNT(FIELD(x,y,z)), made of an optional
 * aggregate-statements node and a required entity describing the function. Children keeps
 * Statements before Entity when both exist, and Access visits them in the same order after the
 * node itself. CompareTo gives 1 only when both parts match, and it treats a part absent on both
 * sides as a match.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет выражение вычисляющее агригариующие значения до агрегатные значения: COUNT(FIELD(x,y,z))
    /// </summary>
    public sealed class AggregateStatementWithFuncASTNode : AggregateStatementASTNode
    {
        /// <summary>
        /// Null when the node is built through the entity-only constructor.
        /// </summary>
        public AggregateStatementsASTNode? Statements { get; }

        /// <summary>
        /// Ктивность которая описывает агрегатную функцию
        /// </summary>
        public EntityASTNode Entity { get; }


        public AggregateStatementWithFuncASTNode(AggregateStatementsASTNode? statements, EntityASTNode entity, int startPositionSymbol)
            : base(StatementASTNodeEnum.AggregateWithFunc, startPositionSymbol)
        {
            Statements = statements;
            Entity = entity;

            // With Statements present there are two children, otherwise one, and CompareTo uses
            // this count as its first filter.
            if (Statements != null)
                AddChildren(new List<IASTNode> { Statements, Entity });
            else
                AddChild(Entity);
        }

        public AggregateStatementWithFuncASTNode(EntityASTNode entity, int startPositionSymbol)
            : this(null, entity, startPositionSymbol) { }


        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);

            Statements?.Access(visitor);
            Entity?.Access(visitor);
        }

        public override int CompareTo(IASTNode? other)
        {
            if (other is AggregateStatementWithFuncASTNode node)
            {
                // 1) сравним количество детей
                if (node.Children.Count != Children.Count)
                    return 0;

                bool first;
                // If either side has Statements, the comparison must return 1. When only the other
                // node has them, the null-conditional call yields null, which is not 1, so first
                // is false.
                if (Statements != null || node.Statements != null)
                    first = Statements?.CompareTo(node.Statements) == 1;
                else
                    first = true;

                // 2) сравним сущности, не забываем про null.
                bool second;
                if (Entity != null || node.Entity != null)
                    second = Entity?.CompareTo(node.Entity) == 1;
                else
                    second = true;

                // Example: two nodes without Statements whose entities compare as 1 give first and
                // second both true, so the result is 1.
                return (second && first) ? 1 : 0;
            }

            return 0;
        }
    }
}
