/*
 * Holds the outcome of evaluating a filter tree against one object and renders it as indented
 * text. ComputedFilterNode records each node's text, rule, operation type, node kind, boolean
 * result and child results. EnumerateTrueRules walks that tree depth-first. The formatter prints
 * the root on a line with no bullet, and each descendant as a "* " line indented by depth and
 * marked with a check or a cross.
 */
using System.Text;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.FilterNodes
{
    public record ComputedFilterNode
    {
        public required string Text { get; init; }

        public required SecurityRule SecurityRule { get; init; }

        public required AllowOperationType? OperationType { get; init; }

        public required FilterNodeType Type { get; init; }

        public required bool Result { get; init; }

        /// <summary>
        /// May be null, as leaf results are built with null children, so every walk below checks
        /// for null before iterating.
        /// </summary>
        public required ComputedFilterNode[] Children { get; init; }

        public string DebugView() => ComputedFilterNodeDebugFormatter.Format(this);

        /// <summary>
        /// Выдает из дерева результатов только проверки прав доступа подошедшие под фильтр.
        /// То есть все узлы где <see cref="SecurityRule"/> != null. И при этом результат обхода <see cref="Result"/> == true.
        /// </summary>
        public IEnumerable<ComputedFilterNode> EnumerateTrueRules()
        {
            // A false node prunes its whole subtree, so rules under it are not reported even if
            // they evaluated true. For example, a false child of a true Or is skipped along with
            // its descendants.
            if (!Result)
            {
                yield break;
            }

            // Nodes without a rule, such as plain operators or text leaves, are walked through but
            // not yielded. A parent is yielded before its descendants.
            if (SecurityRule is not null)
            {
                yield return this;
            }

            if (Children is null || Children.Length == 0)
            {
                yield break;
            }

            foreach (var child in Children)
            {
                var items = child.EnumerateTrueRules();
                foreach (var item in items)
                {
                    yield return item;
                }
            }
        }
    }

    public static class ComputedFilterNodeDebugFormatter
    {
        private const string Indent = "    ";

        public static string Format(ComputedFilterNode node)
        {
            var sb = new StringBuilder();

            AppendRoot(sb, node, level: 0);

            // TrimEnd drops the newline left by the final AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static void AppendRoot(StringBuilder sb, ComputedFilterNode node, int level)
        {
            // Only the root can reach this method. A root leaf or an operator gets no bullet, and
            // only a leaf root gets a mark.
            if (node.Type == FilterNodeType.Leaf)
            {
                sb.Append(GetMark(node.Result))
                  .Append(' ')
                  .AppendLine(FormatLeaf(node));
                return;
            }

            if (node.Type == FilterNodeType.Proxy)
            {
                // A root proxy prints its text unmarked, and its wrapped child is printed as a
                // level-1 bullet line.
                sb.AppendLine(FormatProxy(node));
                if (node.Children is not null && node.Children.Length > 0)
                    foreach (var child in node.Children)
                        AppendChild(sb, child, level + 1);

                return;
            }

            sb.AppendLine(FormatOperator(node));

            if (node.Children is null)
                return;

            foreach (var child in node.Children)
                AppendChild(sb, child, level + 1);
        }

        private static string FormatProxy(ComputedFilterNode node) => $"ПРОКСИ: {node.Text}";

        private static void AppendChild(StringBuilder sb, ComputedFilterNode node, int level)
        {
            // Level 1 gets no indent and level 2 gets one Indent. A grandchild of the root
            // therefore starts with four spaces followed by "* ".
            var prefix = Repeat(Indent, level - 1);

            sb.Append(prefix)
              .Append("* ");

            if (node.Type == FilterNodeType.Leaf)
            {
                sb.Append(GetMark(node.Result))
                  .Append(' ')
                  .AppendLine(FormatLeaf(node));
                return;
            }

            if (node.Type == FilterNodeType.Proxy)
            {
                // Below the root, a proxy is written as a single marked line, and recursion stops
                // at it.
                sb.Append(GetMark(node.Result))
                  .Append(' ')
                  .AppendLine(FormatProxy(node));
                return;
            }

            sb.Append(GetMark(node.Result))
              .Append(' ')
              .AppendLine(FormatOperator(node));

            if (node.Children is null)
                return;

            foreach (var child in node.Children)
                AppendChild(sb, child, level + 1);
        }

        private static string FormatOperator(ComputedFilterNode node)
        {
            if (node.Type == FilterNodeType.And)
                return "И";

            // An Or node with blank text, or with the default operator text, prints only the
            // operator. One built from a rule named X prints "X | ИЛИ". And nodes always print
            // their operator alone, without their text.
            if (node.Type == FilterNodeType.Or)
                return string.IsNullOrWhiteSpace(node.Text) || node.Text == "ИЛИ"
                    ? "ИЛИ"
                    : $"{node.Text} | ИЛИ";

            // Leaf and proxy nodes are handled by the callers before they reach this method, so
            // only a type other than And or Or lands here.
            throw new ArgumentOutOfRangeException();
        }

        private static string FormatLeaf(ComputedFilterNode node)
        {
            if (node.SecurityRule is null)
                return node.Text;

            // A rule-backed leaf shows the rule's Id in parentheses after its text.
            return $"{node.Text} ({node.SecurityRule.Id})";
        }

        private static string GetMark(bool result) => result ? "✅" : "❌";

        private static string Repeat(string value, int count)
        {
            // A count of zero or less gives an empty prefix, which is the case for every level-1
            // child.
            if (count <= 0)
                return string.Empty;

            var sb = new StringBuilder(value.Length * count);

            for (int i = 0; i < count; i++)
                sb.Append(value);

            return sb.ToString();
        }
    }
}
