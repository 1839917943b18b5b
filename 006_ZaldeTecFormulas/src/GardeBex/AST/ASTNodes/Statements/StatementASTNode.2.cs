/*
 * Abstract base for statement nodes; it fixes the node category to Statement and stores which
 * statement kind a subclass is.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

using System;
using System.IO.Hashing;
using System.Runtime.CompilerServices;


namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;

public abstract class StatementASTNode : ASTNode
{
    protected StatementASTNode(
        StatementASTNodeEnum statementType,
        int startPositionSymbol
    ) : base(
        typeASTNode: TypeASTNodeEnum.Statement,
        startPositionSymbol
    )
    {
        StatementType = statementType;
    }

    public StatementASTNodeEnum StatementType { get; }

    /// <summary>
    /// The kind is hashed as the 4 bytes of its int value, giving subclasses a base to mix their
    /// own fields into.
    /// </summary>
    protected override ulong HashFields() => XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(StatementType)));
}
