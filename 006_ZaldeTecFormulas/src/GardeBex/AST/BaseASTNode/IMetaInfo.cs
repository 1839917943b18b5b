/*
 * Gives a node its ASTNodeType and lets a type visitor be attached.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode
{
    public interface IMetaInfo
    {
        ASTNodeType GetASTNodeType();
        IASTNode SetTypeVisitor(IASTNodeTypeVisitor typeVisitor);
    }
}
