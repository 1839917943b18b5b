/*
 * Abstract base for root query statements. It fixes the node category to Statement, keeps the
 * concrete statement kind, and hashes that kind.
 */
using System.IO.Hashing;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Core.Enums;
using BitConverter = System.BitConverter;

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements
{
    /// <summary>
    /// Узел представляет корневые выражения запроса, которые интерпретируются на языке КСМ
    /// </summary>
    public abstract class StatementASTNode : ASTNode
    {
        protected StatementASTNode(StatementASTNodeEnum statementType, int startPositionSymbol)
            : base(TypeASTNodeEnum.Statement, startPositionSymbol)
        {
            StatementType = statementType;
        }


        public StatementASTNodeEnum StatementType { get; }


        /// <summary>
        /// The kind is converted to int and hashed as 4 bytes with XxHash3; subclasses may override
        /// this to hash other fields.
        /// </summary>
        protected override ulong HashFields() =>
            XxHash3.HashToUInt64(BitConverter.GetBytes(Convert.ToInt32(StatementType)));
    }
}
