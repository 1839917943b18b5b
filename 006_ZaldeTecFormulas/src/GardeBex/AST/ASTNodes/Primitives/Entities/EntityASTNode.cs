/*
 * Common base for entity primitives whose value is a pair named Database and Object, where Object
 * is optional. It only forwards the kind, value and position to PrimitiveASTNode.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;

public abstract class EntityASTNode : PrimitiveASTNode<(
    string Database,
    string? Object
)>
{
    protected EntityASTNode(
        PrimitiveASTNodeEnum primitiveType,
        (string, string?) value,
        int startPositionSymbol
    ) : base(primitiveType,
        value,
        startPositionSymbol)
    {
    }
}
