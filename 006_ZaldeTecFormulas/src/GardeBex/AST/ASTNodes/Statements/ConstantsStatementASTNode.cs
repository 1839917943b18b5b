/*
 * Represents a literal null, true or false. It has no children, and both its hash and its
 * comparison depend only on which constant it holds.
 */
using System;
using System.IO.Hashing;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public sealed class ConstantsStatementASTNode : StatementASTNode
{
    public enum TypeConstantsASTNode
    {
        Null,
        True,
        False
    }

    /// <summary>
    /// This is a public field, so it can be changed after construction, which also changes the hash
    /// input.
    /// </summary>
    public TypeConstantsASTNode TypeConstants;

    public ConstantsStatementASTNode(TypeConstantsASTNode typeConstants, int startPositionSymbol) :
        base(StatementASTNodeEnum.Constants, startPositionSymbol)
    {
        TypeConstants = typeConstants;
    }

    public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

    public override void Access(IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
    }

    /// <summary>
    /// The enum's integer value is hashed: True is 1, which becomes four bytes before XxHash3 runs.
    /// </summary>
    protected override ulong HashFields() =>
        XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(TypeConstants)));

    public override int CompareTo(IASTNode? other)
    {
        if (other is not ConstantsStatementASTNode asOther)
        {
            return 0;
        }

        return asOther.TypeConstants == TypeConstants ? 1 : 0;
    }
}
