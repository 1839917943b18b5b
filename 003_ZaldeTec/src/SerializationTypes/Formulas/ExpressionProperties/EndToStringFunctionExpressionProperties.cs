/*
 * Keeps one integer Level for an EndToString function expression as a mutable value type. The
 * primary-constructor value lands in a private field that the Level property wraps. Copying,
 * printing, hashing and equality all read that field, so equal levels mean equal instances.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using System.Text;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Contains all required Properties for an EndToString Expression
/// </summary>
public struct EndToStringFunctionExpressionProperties(int Level) : IFunctionExpressionProperties, IEquatable<EndToStringFunctionExpressionProperties>
{
    private int level = Level;

    /// <summary>
    /// Reading is readonly, so no defensive copy is made on in-parameters. Writing alters only the
    /// struct variable it is called through.
    /// </summary>
    public int Level { readonly get => level; set => level = value; }
    /// <summary>
    /// The new instance is boxed on return, so later writes to Level on either side do not reach
    /// the other.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new EndToStringFunctionExpressionProperties(Level);

    #region Generated Stuff
    public override readonly string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(EndToStringFunctionExpressionProperties));
        builder.Append(" { ");
        // PrintMembers always returns true, which adds the space before the brace. Level 2
        // produces "EndToStringFunctionExpressionProperties { Level = 2 }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
    private readonly bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Level = ");
        builder.Append(Level.ToString());
        return true;
    }
    public static bool operator !=(EndToStringFunctionExpressionProperties left, EndToStringFunctionExpressionProperties right)
    {
        return !(left == right);
    }

    public static bool operator ==(EndToStringFunctionExpressionProperties left, EndToStringFunctionExpressionProperties right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // An int hashes to its own value, so Level 7 gives hash 7.
        return EqualityComparer<int>.Default.GetHashCode(level);
    }

    public override readonly bool Equals(object? obj)
    {
        // Fails for null and for every other type. EndToDecimalFunctionExpressionProperties with
        // the same Level, for instance, is not equal.
        return obj is EndToStringFunctionExpressionProperties properties && Equals(properties);
    }

    public readonly bool Equals(EndToStringFunctionExpressionProperties other)
    {
        return EqualityComparer<int>.Default.Equals(level, other.level);
    }

    /// <summary>
    /// Enables positional patterns such as p is EndToStringFunctionExpressionProperties(1) to match
    /// on Level.
    /// </summary>
    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
    #endregion
}
