/*
 * Stores an IntervalType and a Level for an EndInterval expression as a struct exposed through
 * IDateOperationExpressionProperties. IntervalType can be reassigned after construction, but Level
 * is fixed by the constructor. DeepCopy, ToString, hashing and equality all read both values, so
 * two instances match only when the interval type and the level both agree.
 */
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using System.Text;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public struct EndIntervalExpressionProperties(IntervalType type, int level) : IDateOperationExpressionProperties, IEquatable<EndIntervalExpressionProperties>
{
    private IntervalType intervalType = type;

    /// <summary>
    /// The setter changes only the struct variable it is called on. A boxed copy already handed out
    /// through the interface keeps its old IntervalType.
    /// </summary>
    public IntervalType IntervalType { readonly get => intervalType; set => intervalType = value; }
    /// <summary>
    /// Level has no setter, so the copy receives it through the constructor along with the current
    /// IntervalType.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndIntervalExpressionProperties(IntervalType, Level);
    public readonly int Level { get; } = level;

    #region Generated Stuff
    public override readonly string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(EndIntervalExpressionProperties));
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
        builder.Append("IntervalType = ");
        // Enum ToString prints the member name, or the plain number when the value has no named
        // member.
        builder.Append(IntervalType.ToString());
        builder.Append(", Level = ");
        builder.Append(Level.ToString());
        return true;
    }
    public static bool operator !=(EndIntervalExpressionProperties left, EndIntervalExpressionProperties right)
    {
        return !(left == right);
    }

    public static bool operator ==(EndIntervalExpressionProperties left, EndIntervalExpressionProperties right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // Computes the IntervalType hash times -1521134295 plus the Level hash. An int hashes to
        // itself, so Level 5 adds exactly 5, and overflow wraps in an unchecked context.
        return EqualityComparer<IntervalType>.Default.GetHashCode(intervalType) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Level);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is EndIntervalExpressionProperties properties && Equals(properties);
    }

    public readonly bool Equals(EndIntervalExpressionProperties other)
    {
        // Instances with the same IntervalType but different Level, or the reverse, are unequal.
        return EqualityComparer<IntervalType>.Default.Equals(intervalType, other.intervalType) &&
               EqualityComparer<int>.Default.Equals(Level, other.Level);
    }
    #endregion
}
