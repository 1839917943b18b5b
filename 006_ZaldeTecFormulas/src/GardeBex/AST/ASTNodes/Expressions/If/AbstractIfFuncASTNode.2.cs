/*
 * Base for the parts of an if-function node. Each part holds one operation node, which the
 * constructor registers as its only child, together with the kind of part it plays.
 */
using System.IO.Hashing;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;

public abstract class AbstractIfFuncASTNode : ExpressionASTNode
{
    public IfPartASTNodeEnum TypePartIf { get; private set; }
    public IASTNode Operation { get; private set; }

    public AbstractIfFuncASTNode(IfPartASTNodeEnum partASTNodeEnum, IASTNode node, int startPositionSymbol)
        : base(ExpressionASTNodeEnum.IfFunc, startPositionSymbol)
    {
        Operation = node;
        AddChild(node);
        TypePartIf = partASTNodeEnum;
    }

    /// <summary>
    /// Hashes the part kind as a 4-byte int with XxHash3 and mixes it into the base hash. This lets
    /// the part kind change the node's hash.
    /// </summary>
    protected override ulong HashFields() => MixHash(base.HashFields(),
        XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(TypePartIf))));
}
