/*
 * Models an aggregate meta-entity statement such as NUMBER(1) SAVE dt=month_id, made of one
 * operations node followed by a list of simple entities. The constructor registers the function
 * first and then every entity, so Children holds them in that order. Access announces this node to
 * the visitor before descending into the function and each entity. CompareTo reports 1 for a
 * structural match and 0 otherwise.
 */
using System.IO.Hashing;
using Antlr4.Runtime.Misc;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет выражение мета-сущности: NUMBER(1) SAVE dt=month_id, month_id= 47
    /// </summary>
    public sealed class AggrGardeBexStatementASTNode : StatementASTNode
    {
        /// <summary>
        /// Узел представляет операцию алгебраических выражений: NUMBER(1)
        /// </summary>
        public OperationsASTNode EmbeddedFunction { get; set; }
        

        /// <summary>
        /// Узлы агрегатных сущностей, преставляют все сущности следующие после операции агрегирования: SAVE dt=month_id, month_id
        /// </summary>
        public List<SimpleEntityASTNode> EntityASTNodes { get; set; }


        public AggrGardeBexStatementASTNode(OperationsASTNode embeddedFunction, List<SimpleEntityASTNode> entityASTNodes, int startPositionSymbol)
            : base(StatementASTNodeEnum.AggrStatement, startPositionSymbol)
        {
            
            EmbeddedFunction = embeddedFunction;
            EntityASTNodes = entityASTNodes;

            // The function goes in before the entities, so one function with two entities yields
            // three children with the function at index 0. The entity list is upcast because
            // AddChildren takes IASTNode items.
            AddChild(embeddedFunction);
            var tmp = EntityASTNodes.Cast<IASTNode>().ToList();
            AddChildren(tmp);
        }


        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            // The visitor sees the statement before any of its parts, so state it records here is
            // ready when the nested Visit calls arrive.
            visitor.Visit(this);

            EmbeddedFunction?.Access(visitor);
            foreach (SimpleEntityASTNode item in EntityASTNodes)
                item?.Access(visitor);
        }

        /// <summary>
        /// Returns 1 only when all of these hold: the other node is of this type, it has the same
        /// child count, its function compares as 1, and no entity pair taken across the two lists
        /// compares as 0.
        /// </summary>
        public override int CompareTo(IASTNode? other)
        {
            if (other is AggrGardeBexStatementASTNode node)
            {
                // 1) сравним количество детей
                if (node.Children.Count != Children.Count)
                    return 0;

                // 2) сравним все дерево
                var result = EmbeddedFunction.CompareTo(node.EmbeddedFunction) == 1;

                foreach (var o in EntityASTNodes)
                {
                    foreach (var i in node.EntityASTNodes)
                    {
                        if (o.CompareTo(i) == 0) return 0;
                    }
                }

                return result ? 1 : 0;
            }

            // Any node of another type never matches.
            return 0;
        }
    }
}
