using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements
{
    /// <summary>
    /// Часть агрегатного выражения котрая отвечает за  указание групп фильтрации данных, фильтры начинаются со $, например: FILTER sex:$male WHERE var.pos_id=pos_id
    /// </summary>
    public abstract class FilterASTNode : PartAggregateStatementASTNode
    {
        /// <summary>
        /// Узел представляет связку  var $1:1 сущность
        /// 
        /// var - обязательный параметр.
        /// $ - обязательный параметр означающий что значения в фильтре это строковые значения, так как все значения которые разделяются через запятую является строками.
        /// 1:1 - означает операцию выборки фильтра 1 : 1, будет выбраны значения равленые али близкие по смыслу указанным в массиве(изменения типа сравнения не реализованны!)
        ///  - операция выборки не указана, будет использован посимваольный поиск с поиском совпадений регистро зависимого.. и так далее.
        /// </summary>
        public SetEntityASTNode Entity { get; }

        /// <summary>
        /// Collection of filter data, example $var:1:1{'Ville de Paris','Ville de LYON','Chamonix'}
        /// </summary>
        public FilterValuesAstNode FilterValues { get; }
        
        
        /// <summary>
        /// Children order is FilterValues, then Entity, when values are present; Entity alone when
        /// it is non-null; and none when both are missing.
        /// </summary>
        protected FilterASTNode(SetEntityASTNode entity, int startPositionSymbol, FilterValuesAstNode? filterValues = null)
            : base(StatementASTNodeEnum.Filter, startPositionSymbol)
        {
            Entity = entity;
            FilterValues = filterValues;

            // When FilterValues is present, Entity is added even if it is null.
            if (FilterValues != null)
                AddChildren(new IASTNode[] { FilterValues, Entity });
            else if (Entity != null)
                AddChild(Entity);
        }


        /// <summary>
        /// Traversal visits Entity before FilterValues, the reverse of the Children order, so code
        /// that depends on order must not mix the two.
        /// </summary>
        public override void Access([NotNull] IASTTreeVisitor visitor)
        {
            visitor.Visit(this);

            Entity?.Access(visitor);
            FilterValues?.Access(visitor);
        }

        /// <summary>
        /// Both filter subclasses resolve their type through this one override.
        /// </summary>
        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);
    }
}
