/*
 * Models the literal constants null, true and false as a leaf statement with no children; Access
 * only reports the node itself.
 */
using System.IO.Hashing;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;
using BitConverter = System.BitConverter;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    public sealed class ConstantsStatementASTNode : StatementASTNode
    {
        /// <summary>
        /// Without explicit values the members are numbered 0, 1 and 2 in declaration order, and
        /// these numbers are what the hash consumes.
        /// </summary>
        public enum TypeConstantsASTNode
        {
            Null,
            True,
            False
        }

        public TypeConstantsASTNode TypeConstants;

        public ConstantsStatementASTNode(TypeConstantsASTNode typeConstants, int startPositionSymbol)
            : base(StatementASTNodeEnum.Constants, startPositionSymbol)
        {
            TypeConstants = typeConstants;
        }


        public override ASTNodeType GetASTNodeType() => TypeVisitor.GetASTNodeType(this);

        public override void Access(IASTTreeVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// Hashes the constant kind instead of StatementType, so a True node and a False node hash
        /// differently, from the 4 bytes of 1 and of 2.
        /// </summary>
        protected override ulong HashFields() =>
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(TypeConstants)));


        public override int CompareTo(IASTNode? other)
        {
            // Matches only when the other node is a constant of the same kind.
            return other is ConstantsStatementASTNode node ? (node.TypeConstants == TypeConstants ? 1 : 0) : 0;
        }
    }
}
