/*
 * Abstract base that fixes the value of entity nodes to a Code and Alias string pair.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;

public abstract class EntityASTNode(PrimitiveASTNodeEnum primitiveType, (string Code, string Alias) value, int startPositionSymbol) : PrimitiveASTNode<(string Code, string Alias)>(primitiveType, value, startPositionSymbol)
{
}
