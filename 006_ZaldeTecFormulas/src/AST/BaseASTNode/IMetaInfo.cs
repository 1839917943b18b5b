/*
 * Lets a syntax node report its node-type enum value and accept a type visitor.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Formulas.AST.BaseASTNode {
    public interface IMetaInfo {
        ASTNodeType GetASTNodeType();
        IASTNode SetTypeVisitor(IASTNodeTypeVisitor typeVisitor);
    }
}
