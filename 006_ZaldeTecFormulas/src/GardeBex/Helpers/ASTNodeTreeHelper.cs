/*
 * Extension methods that answer questions about an AST node's surroundings. Some walk the Parent
 * chain upward and stop once a node has no parent. Others walk the Children lists downward and
 * skip null entries. Together they report ancestor types and levels, descendant kinds, the level-1
 * node's tree type and the hashes of all descendants.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.Helpers;

public static class ASTNodeTreeHelper
{
    /// <summary>
    /// Compares exact runtime types, so a subclass of parentType does not match, unlike the generic
    /// overload below.
    /// </summary>
    public static bool IsParentType(this IASTNode node, Type parentType)
    {
        if (parentType is not IASTNode && node.Parent is null)
        {
            return false;
        }

        if (node.Parent!.GetType() == parentType)
        {
            return true;
        }

        return IsParentType(node.Parent, parentType);
    }

    /// <summary>
    /// Uses an "is" test, so ancestors that derive from or implement TParent also match.
    /// </summary>
    public static bool IsParentType<TParent>(this IASTNode node)
    {
        if (node.Parent is null)
        {
            return false;
        }

        if (node.Parent is TParent)
        {
            return true;
        }

        return IsParentType<TParent>(node.Parent);
    }

    /// <summary>
    /// The nearest ancestor of type TParent (subclasses count), or null when there is none.
    /// </summary>
    public static TParent? GetParentOfTypeOrDefault<TParent>(this IASTNode node) where TParent : class, IASTNode
    {
        for (var parent = node.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is TParent match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Same check as IsParentType&lt;TParent&gt;, done with a loop instead of recursion.
    /// </summary>
    public static bool IsParentTypeInherit<T>(this IASTNode node)
    {
        while (true)
        {
            if (typeof(T) is not IASTNode && node.Parent is null)
            {
                return false;
            }

            if (node.Parent is T)
            {
                return true;
            }

            node = node.Parent!;
        }
    }

    /// <summary>
    /// Returns the Level of the node whose direct parent matches, not the parent's own level. For
    /// example, if a level-3 node has a matching parent, the result is 3. If the root is reached
    /// with no match, the result is 0.
    /// </summary>
    public static int ParentTypeLvl(this IASTNode node, Type parentType)
    {
        if (parentType is not IASTNode && node.Parent is null)
        {
            return 0;
        }

        return node.Parent!.GetType() == parentType ? node.Level : ParentTypeLvl(node.Parent, parentType);
    }

    /// <summary>
    /// Matches exact runtime types only. With recursive false, only direct children are checked.
    /// </summary>
    public static bool IsChildType(this IASTNode node, Type childType, bool recursive = true) =>
        node.Children is not null &&
        node.Children.Count > 0 &&
        node.Children.Any(x => x is not null && (x.GetType() == childType || (recursive && IsChildType(x, childType))));

    /// <summary>
    /// Returns true only when no node in the sequence has a direct child of the listed kinds or a
    /// variable-constant child. SingleOrDefault throws when two or more nodes match.
    /// </summary>
    public static bool ContainsConstantChildren(this IEnumerable<IASTNode> node) =>
        node.SingleOrDefault(x => IsChildType(x, typeof(GetFieldSelectionExpressionAstNode), false) ||
                                  IsChildType(x, typeof(GetSelectedCountExpressionAstNode), false) ||
                                  IsChildType(x, typeof(NumberASTNode), false) ||
                                  IsChildType(x, typeof(ConstantsStatementASTNode), false) ||
                                  IsChildType(x, typeof(StringASTNode), false) ||
                                  x.Children.SingleOrDefault(y => y is VariableExpressionASTNode { ExpressionType: AST.ASTNodes.Enums.ExpressionASTNodeEnum.VariableConstant }) is not null) is null;

    /// <summary>
    /// Climbs until it reaches the ancestor at Level 1 and returns that node's node type.
    /// </summary>
    public static ASTNodeType GetASTTreeType(this IASTNode node)
    {
        while (true)
        {
            if (node.Level == 1)
            {
                return node.GetASTNodeType();
            }

            node = node.Parent;
        }
    }

    /// <summary>
    /// Checks whether the ancestor exactly numberRequiredParent steps up has the exact type
    /// parentType. With 1 it tests the direct parent, with 2 the grandparent. If that ancestor does
    /// not match, counter keeps rising past the target and the walk ends false at the root.
    /// </summary>
    public static bool IsParentTypeWhichNumber(this IASTNode node, Type parentType, int numberRequiredParent, int counter = 1)
    {
        if (numberRequiredParent == counter)
        {
            if (parentType is not IASTNode && node.Parent is null)
            {
                return false;
            }

            if (node.Parent!.GetType() == parentType)
            {
                return true;
            }
        }

        if (parentType is not IASTNode && node.Parent is null)
        {
            return false;
        }

        return IsParentTypeWhichNumber(node.Parent!, parentType, numberRequiredParent, ++counter);
    }

    /// <summary>
    /// Collects hashes breadth-first, one depth level at a time, excluding the node itself. The
    /// result holds all children first, then all grandchildren, and so on.
    /// </summary>
    public static IEnumerable<ulong> GetChildrenNodeHash(this IASTNode node)
    {
        var hashsNodes = new List<ulong>();
        var list = node.Children;
        while (list is not null && list.Count > 0)
        {
            list = list.Where(w => w is not null).ToList();

            hashsNodes.AddRange(list.Select(x => x.GetHashNode()));
            list = list.SelectMany(x => x.Children).ToList();
        }

        return hashsNodes;
    }
}
