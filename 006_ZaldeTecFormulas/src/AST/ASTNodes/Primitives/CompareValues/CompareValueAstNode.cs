/*
 * Generic base for comparison operands. The stored primitive value is a pair of a comparator
 * symbol and a typed value, and each subclass reports the value as text through GetValue.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;

public abstract class CompareValueAstNode<T> : PrimitiveASTNode<(string comparator, T value)>, ICompareValueAstNode
{
    public abstract string GetValue();

    public CompareValueTypeEnum CompareValueType { get; }

    protected CompareValueAstNode(CompareValueTypeEnum type, ( string comparatorSymbol, T value ) value,
        int startPositionSymbol)
        : base(PrimitiveASTNodeEnum.CompareValue, value, startPositionSymbol)
    {
        CompareValueType = type;
    }


    protected override ulong HashFields()
    {
        // Mixes the operand kind, turned into a 4-byte int and hashed with xxHash3, into the
        // primitive base hash.
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(this.CompareValueType))));
    }

    public virtual string GetOperator() => Value.comparator;
}
