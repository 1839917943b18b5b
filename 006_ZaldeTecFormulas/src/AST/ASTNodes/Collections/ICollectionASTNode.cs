/*
 * Exposes a collection node's kind without needing its item type T.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
namespace ZaldeTec.Formulas.AST.ASTNodes.Collections;

public interface ICollectionASTNode : IASTNode
{
    CollectionASTNodeEnum CollectionType { get; }
}
