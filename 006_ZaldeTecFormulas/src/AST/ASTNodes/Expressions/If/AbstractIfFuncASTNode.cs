/*
 * Base for the parts of an if expression. It holds one inner node as Operation, registers it as
 * the child added here, and records whether it is the condition or a result part.
 */
using System.IO.Hashing;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;

public abstract class AbstractIfFuncASTNode : ExpressionASTNode
{
    public AbstractIfFuncASTNode(IfPartASTNodeEnum partASTNodeEnum, IASTNode node, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.IfFunc, startPositionSymbol)
    {
        Operation = node;
        AddChild(node);
        TypePartIf = partASTNodeEnum;
    }

    public IfPartASTNodeEnum TypePartIf { get; }
    public IASTNode Operation { get; }

    protected override ulong HashFields()
    {
        // The part kind, as a 32-bit integer, is hashed with XxHash3 and mixed into the base hash.
        return MixHash(base.HashFields(),
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(TypePartIf))));
    }
}
