#region

using ZaldeTec.Formulas.AST.ASTNodes.Enums;

#endregion

namespace ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;

/// <include file="Documentation/ASTNodes/Statements/PartAggregateStatements/GroupASTNodeDoc.xml" path="doc/members/member[@name='T:ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements.GroupASTNode']/*" />
public abstract class GroupASTNode : PartAggregateStatementASTNode {
    /// <include file="Documentation/ASTNodes/Statements/PartAggregateStatements/GroupASTNodeDoc.xml" path="doc/members/member[@name='M:ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements.GroupASTNode.#ctor(ZaldeTec.Formulas.AST.ASTNodes.Enums.StatementASTNodeEnum,System.Int32)']/*" />
    public GroupASTNode(StatementASTNodeEnum statementType,
        int startPositionSymbol) :
        base(statementType,
            startPositionSymbol) {
    }
}
