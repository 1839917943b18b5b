/*
 * Holds Id, Title and Level for a dimension expression in a struct that serves as both
 * IDimensionExpressionProperties and IDimensionExpression. Id and Title can be changed after
 * construction, while Level is fixed by the constructor. DeepCopy, ToString, hashing and equality
 * each use all three values, so two instances match only when every one agrees.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using System.Text;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public struct DimensionExpressionProperties(int level, int id, string title) : IDimensionExpressionProperties, IDimensionExpression, IEquatable<DimensionExpressionProperties>
{
    private int id = id;

    public int Id { readonly get => id; set => id = value; }
    public string Title { readonly get; set; } = title;
    /// <summary>
    /// Level has no setter, so the copy gets it only through the constructor. The Title reference
    /// is shared, which has no effect on the source because strings cannot be changed.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new DimensionExpressionProperties(Level, Id, Title);
    /// <summary>
    /// Set only from the primary-constructor parameter, and the readonly property means no member
    /// of the struct can reassign it afterwards.
    /// </summary>
    public readonly int Level { get; } = level;

    #region Generated Stuff
    public override readonly string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(DimensionExpressionProperties));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
    private readonly bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Id = ");
        builder.Append(Id.ToString());
        builder.Append(", Title = ");
        // StringBuilder.Append(null) adds nothing, so a null Title prints as "Title = , Level =
        // ...". With Id 1, Title "A" and Level 2, ToString gives "DimensionExpressionProperties {
        // Id = 1, Title = A, Level = 2 }".
        builder.Append(Title);
        builder.Append(", Level = ");
        builder.Append(Level.ToString());
        return true;
    }
    public static bool operator !=(DimensionExpressionProperties left, DimensionExpressionProperties right)
    {
        return !(left == right);
    }

    public static bool operator ==(DimensionExpressionProperties left, DimensionExpressionProperties right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // Multiplies the running hash by -1521134295 and adds the next field's hash, in the order
        // Id, Title, Level. In an unchecked context overflow wraps instead of throwing, and a null
        // Title adds 0. Equal values give equal hashes because the same three fields feed Equals.
        return (EqualityComparer<int>.Default.GetHashCode(id) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Title)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Level);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is DimensionExpressionProperties properties && Equals(properties);
    }

    public readonly bool Equals(DimensionExpressionProperties other)
    {
        // Title is compared ordinally and case-sensitively, so "a" and "A" differ, while two null
        // titles count as equal.
        return EqualityComparer<int>.Default.Equals(id, other.id) &&
               EqualityComparer<string>.Default.Equals(Title, other.Title) &&
               EqualityComparer<int>.Default.Equals(Level, other.Level);
    }
    #endregion
}
