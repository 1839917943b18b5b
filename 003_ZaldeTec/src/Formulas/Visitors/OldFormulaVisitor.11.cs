/*
 * Turns string-function AST nodes into a flat, ordered list of expression property records in
 * _propertiesList. Each Visit first checks IsVisitedChildren for the node's hash and marks the
 * node once its records are written, so a node that is already marked adds nothing. An argument
 * whose node type is not String is wrapped in a start/end to-string pair at the node's Level, and
 * Access(this) lets the argument add its own records in between. Replace takes three arguments
 * separated by "," records and treats a Null third argument on its own.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor {
    /// <summary>
    /// Left-trim produces a start record, then the Text argument, then a closing ")". For example,
    /// a non-string argument N gives StartLtrim, StartToString, N's records, EndToString and ")".
    /// </summary>
    public override void Visit(StringLtrimExpressionAstNode node) {
        // Returning here keeps a second visit of the same node from adding the same records again
        // to the shared list.
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartLtrimExpressionProperties());
        
        // Only the String type skips the wrapper, so any other type, Null included, is enclosed in
        // the to-string pair.
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }

        // The function has no matching end record; a ")" special-characters record at the node's
        // Level closes it.
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        // The node is marked only after its argument is traversed, so the guard above applies only
        // to later visits.
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// This has the same shape as the left-trim visit, with a right-trim start record.
    /// </summary>
    public override void Visit(StringRtrimExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartRtrimExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }

        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// This has the same shape as the left-trim visit, with a trim start record.
    /// </summary>
    public override void Visit(StringTrimExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartTrimExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }
        
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// This has the same shape as the left-trim visit, with an upper-case start record.
    /// </summary>
    public override void Visit(StringUpperExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartUpperExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }
        
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// This has the same shape as the left-trim visit, with a lower-case start record.
    /// </summary>
    public override void Visit(StringLowerExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartLowerExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }
        
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// This has the same shape as the left-trim visit, with a capitalize start record.
    /// </summary>
    public override void Visit(StringCapitalizeExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartCapitalizeExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }
        
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// Length follows the same pattern: its single Text argument is wrapped unless it is a String
    /// node.
    /// </summary>
    public override void Visit(StringLenExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartLenExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }
        
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
    
    /// <summary>
    /// Replace writes Text, FromStringNode and ToStringNode in that order, with a "," record
    /// between them and ")" at the end. Each argument is wrapped on its own, so a string Text and a
    /// numeric FromStringNode give one wrapper, only around the second argument.
    /// </summary>
    public override void Visit(StringReplaceExpressionAstNode node) {
        if (IsVisitedChildren(node.GetHashNode())) return;
        
        _propertiesList.Add(new StartReplaceExpressionProperties());
        
        if(node.Text.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.Text.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.Text.Access(this);
        }

        // This separator keeps the records of the first and second arguments apart in the flat
        // list.
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));
        
        if(node.FromStringNode.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.FromStringNode.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.FromStringNode.Access(this);
        }
        
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ","));

        // A Null replacement is never traversed. A "''" record goes in its place instead, and the
        // node and its children are marked as visited.
        if (node.ToStringNode.GetASTNodeType() == ASTNodeType.Null) {
            // Two single quotes form an empty-string literal at the replace node's Level.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "''"));

            // Notice: For those cases we need mark eazy like visited children
            MarkNodeAsVisited(node.ToStringNode.GetHashNode());
            // Marking the child hashes as well keeps a later traversal from writing records for
            // parts of the skipped Null node.
            MarkNodeAsVisited(ASTNodeTreeHelper.GetChildrenNodeHash(node.ToStringNode));
        } else if(node.ToStringNode.GetASTNodeType() != ASTNodeType.String) {
            _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
            node.ToStringNode.Access(this);
            _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
        } else {
            node.ToStringNode.Access(this);
        }
        
        // The ")" record comes after whichever of the three branches ran, so every Replace ends
        // the same way.
        _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
        
        MarkNodeAsVisited(node.GetHashNode());
    }
}
