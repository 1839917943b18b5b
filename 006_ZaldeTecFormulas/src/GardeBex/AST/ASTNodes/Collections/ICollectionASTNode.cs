/*
 * Marks an AST node that groups other nodes and reports which kind of collection it holds.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections {
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

public interface ICollectionASTNode : IASTNode {
    public CollectionASTNodeEnum CollectionType { get; }
}
}
