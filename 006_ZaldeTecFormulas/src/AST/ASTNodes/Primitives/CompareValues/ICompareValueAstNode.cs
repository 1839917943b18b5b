/*
 * Contract for compare-value nodes; its kind, operator and value are the sort keys that
 * ComplexCompareASTNode uses.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public interface ICompareValueAstNode : IASTNode
{
    CompareValueTypeEnum CompareValueType { get; }
    string GetOperator();
    string GetValue();
}
