/*
 * Generic base for comparison operands stored as an (operator, value) pair. It records which value
 * kind the node holds. Operator text comes from the first item. Subclasses supply value text and
 * extend the hash built here.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;

public abstract class CompareValueAstNode<T> : PrimitiveASTNode<(string, T)>, ICompareValueAstNode
{
    public CompareValueTypeEnum CompareValueType { get; }

    protected CompareValueAstNode(CompareValueTypeEnum type, (string, T) value, int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.CompareValue, value, startPositionSymbol)
    {
        CompareValueType = type;
    }

    public abstract string GetValue();
    /// <summary>
    /// It is virtual, so a subclass may replace this default, which returns the first tuple item.
    /// </summary>
    public virtual string GetOperator() => Value.Item1;

    protected override ulong HashFields()
    {
        // Mixes the value kind, as Int32, into the primitive base hash.
        return MixHash(base.HashFields(),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(CompareValueType))));
    }
}
