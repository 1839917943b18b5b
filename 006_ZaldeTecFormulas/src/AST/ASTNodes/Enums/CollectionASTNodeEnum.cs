/*
 * Collection node kinds; their int values feed CollectionASTNode's hash.
 */
namespace ZaldeTec.Formulas.AST.ASTNodes.Enums;

public enum CollectionASTNodeEnum
{
	Operations = 0,
	AggregateStatements = 1,
	Arguments = 2,
	CompareValues = 3, // CompareValueAstNodes
	Entities = 4,
	Values = 5
}
