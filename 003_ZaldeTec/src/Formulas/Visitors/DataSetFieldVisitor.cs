/*
 * Walks a formula's AST and collects a pair of strings from each node that carries an entity:
 * simple, distinct and set entity nodes, the entity wrapped by field-selection and selected-count
 * expressions, and the entity of an IsNullMainEntity bool function. Pairs pile up in Entities,
 * which is only ever appended to.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.Visitors
{
    /// <summary>
    /// Посетитель, который ищет название датасетов по атрибутам формулы
    /// </summary>
    public sealed class DataSetFieldVisitor : ASTTreeVisitor
    {
        /// <summary>
        /// Получает список названий полей и их названий датасетов
        /// </summary>
        public List<(string, string)> Entities { get; private set; } = new();

        public DataSetFieldVisitor() : base(null)
        {
        }

        public override void Visit(SimpleEntityASTNode node)
        {
            // Appends without checking for duplicates, so an entity referenced twice in a formula
            // gives two identical pairs.
            Entities.Add(node.Value);
        }

        public override void Visit(DistinctEntityASTNode node)
        {
            Entities.Add(node.Value);
        }

        public override void Visit(GetFieldSelectionExpressionAstNode node)
        {
            // Records the wrapped entity's pair here directly.
            Entities.Add(node.SimpleEntityASTNode.Value);
        }
        
        public override void Visit(GetSelectedCountExpressionAstNode node)
        {
            Entities.Add(node.SimpleEntityASTNode.Value);
        }

        public override void Visit(SetEntityASTNode node)
        {
            Entities.Add(node.Value);
        }

        public override void Visit(BoolFunctionASTNode node)
        {
            // Among bool functions, only IsNullMainEntity names an entity to collect.
            if (node.StatementType == StatementASTNodeEnum.IsNullMainEntity)
            {
                Entities.Add(node.EntityASTNode.Value);
            }
        }
    }
}
