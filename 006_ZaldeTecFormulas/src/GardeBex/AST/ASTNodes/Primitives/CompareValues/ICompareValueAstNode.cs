/*
 * A node holding one comparison: its value type, plus its operator and value, both given as
 * strings.
 */
namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues {
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

public interface ICompareValueAstNode : IASTNode {
    public CompareValueTypeEnum CompareValueType { get; }

    public string GetOperator();
    public string GetValue();
}
}
