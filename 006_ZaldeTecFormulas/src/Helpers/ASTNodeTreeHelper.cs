using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.BaseASTNode;

namespace ZaldeTec.Formulas.Helpers
{
    public static class ASTNodeTreeHelper
    {

        /// <summary>
        /// Check if a node is under a parent of Type parentType, walking up through all ancestors.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="parentType"></param>
        /// <returns></returns>
        public static bool IsParentType(this IASTNode node, Type parentType)
        {
            // The whole check is decided by node.Parent being null; at the root it returns false,
            // and the type test itself never stops the walk.
            if (parentType is not IASTNode && node.Parent == null)
                return false;
            // Compares exact runtime types, so derived types do not match; IsParentTypeInherit
            // handles inheritance.
            return node.Parent.GetType() == parentType || IsParentType(node.Parent, parentType);
        }
        /// <summary>
        /// Check if a node is under a parent of type T or of a type derived from T.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static bool IsParentTypeInherit<T>(this IASTNode node)
        {
            while (true)
            {
                // Walks up until a parent matches T by an is test, which includes derived types,
                // or until the root returns false.
                if (typeof(T) is not IASTNode && node.Parent == null)
                    return false;
                if (node.Parent is T)
                    return true;
                node = node.Parent;
            }
        }
        /// <summary>
        /// Get the level of the nearest node whose parent is of Type parentType, 0 if there is none.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="parentType"></param>
        /// <returns></returns>
        public static int ParentTypeLvl(this IASTNode node, Type parentType)
        {
            if (parentType is not IASTNode && node.Parent == null)
                return 0;
            // Returns the level of the child whose parent matches, not the parent's own level.
            return node.Parent.GetType() == parentType ? node.Level : node.Parent.ParentTypeLvl(parentType);
        }

        /// <summary>
        /// Control if the node parameter has a child of type childType.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="childType"></param>
        /// <param name="recursive"></param>
        /// <returns></returns>

        public static bool IsChildType(this IASTNode node, Type childType, bool recursive = true)
        {
            // Null children are skipped; with recursive set the whole subtree is searched by exact
            // type.
            return node.Children?.Count > 0 && node.Children.Any(x => x != null && (x.GetType() == childType || recursive && x.IsChildType(childType)));
        }
        /// <summary>
        /// Control if one of the nodes has a direct constant child (number, string, constant, selection or constant variable).
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>

        public static bool ContainsConstantChildren(this IEnumerable<IASTNode> node)
        {
            // SingleOrDefault throws when more than one node matches, so this holds only when at
            // most one node has a constant child.
            return node.SingleOrDefault(x =>
                x.IsChildType(typeof(GetFieldSelectionExpressionAstNode), false) ||
                x.IsChildType(typeof(GetSelectedCountExpressionAstNode), false) ||
                x.IsChildType(typeof(NumberASTNode), false) ||
                x.IsChildType(typeof(ConstantsStatementASTNode), false) ||
                x.IsChildType(typeof(StringASTNode), false) ||
                x.Children.SingleOrDefault(y => y is VariableExpressionASTNode { ExpressionType: ExpressionASTNodeEnum.VariableConstant }) != null) != null;
        }


        /// <summary>
        /// Get Parent node Type
        /// </summary>
        /// <param name="node">Node</param>
        /// <returns>Type of parent</returns>
        public static ASTNodeType GetASTTreeType(this IASTNode node)
        {
            while (true)
            {
                // Climbs to the node at level 1 and returns its type, so each ancestor chain must
                // reach level 1.
                if (node.Level == 1)
                    return node.GetASTNodeType();
                node = node.Parent;
            }

        }
        /// <summary>
        /// Check if a node is under a parent of Type parentType. RECURSIVE if there is more than 1 request
        /// </summary>
        /// <param name="node"></param>
        /// <param name="parentType">Parent to look for</param>
        /// <param name="numberRequiredParent">Number of required parents</param>
        /// <returns></returns>

        public static bool IsParentTypeWhichNumber(this IASTNode node, Type parentType, int numberRequiredParent,
            int counter = 1)
        {
            // Only the ancestor at the given depth is compared, for example 2 for the grandparent;
            // shallower matches are ignored.
            if (numberRequiredParent == counter)
            {
                if (parentType is not IASTNode && node.Parent == null)
                    return false;
                if (node.Parent.GetType() == parentType)
                    return true;
            }

            if (parentType is not IASTNode && node.Parent == null)
                return false;
            // The search goes on after the required depth, so a deeper ancestor of the same type
            // also gives true.
            return IsParentTypeWhichNumber(node.Parent, parentType, numberRequiredParent, counter += 1);
        }
        /// <summary>
        /// Breadth-first: hashes come level by level, all children before any grandchildren.
        /// </summary>
        public static IEnumerable<ulong> GetChildrenNodeHash(this IASTNode node)
        {
            var nodeHashs = new List<ulong>();
            var children = node.Children;
            while (children is { Count: > 0 })
            {
                // Nulls are removed at each level before hashing and before their children are
                // read.
                children = children.Where(w => w != null).ToList();
                nodeHashs.AddRange(children.Select(x => x.GetHashNode()));
                children = children.SelectMany(x => x.Children).ToList();
            }
            return nodeHashs;
        }
    }
}
