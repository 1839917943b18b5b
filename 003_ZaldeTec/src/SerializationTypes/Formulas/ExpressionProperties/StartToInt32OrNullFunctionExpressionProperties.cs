/*
 * Wraps the integer Level for a StartToInt32OrNull function expression in a mutable struct. The
 * primary-constructor value becomes a private field behind the Level property. Copying, printing,
 * hashing and equality all read only that field, so two instances compare equal exactly when their
 * levels match.
 */
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using System.Text;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

/// <summary>
/// Contains all required Properties for an StartToInt32OrNull Expression
/// </summary>
public struct StartToInt32OrNullFunctionExpressionProperties(int Level) : IFunctionExpressionProperties, IEquatable<StartToInt32OrNullFunctionExpressionProperties>
{
    private int level = Level;

    /// <summary>
    /// Reads are readonly and avoid defensive copies on readonly instances. A write updates only
    /// the struct variable it targets.
    /// </summary>
    public int Level { readonly get => level; set => level = value; }
    /// <summary>
    /// The fresh instance is returned boxed, so setting Level through one reference does not alter
    /// the other.
    /// </summary>
    public IBaseExpressionProperties DeepCopy() => new StartToInt32OrNullFunctionExpressionProperties(Level);

    #region Generated Stuff
    public override readonly string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(StartToInt32OrNullFunctionExpressionProperties));
        builder.Append(" { ");
        // PrintMembers always reports true, so the space is always added. Level 6 prints
        // "StartToInt32OrNullFunctionExpressionProperties { Level = 6 }".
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
    public static bool operator !=(StartToInt32OrNullFunctionExpressionProperties left, StartToInt32OrNullFunctionExpressionProperties right)
    {
        return !(left == right);
    }

    public static bool operator ==(StartToInt32OrNullFunctionExpressionProperties left, StartToInt32OrNullFunctionExpressionProperties right)
    {
        return left.Equals(right);
    }

    public override readonly int GetHashCode()
    {
        // Equal to Level itself, because the default int comparer returns the value as its hash.
        return EqualityComparer<int>.Default.GetHashCode(level);
    }

    public override readonly bool Equals(object? obj)
    {
        // Returns false for null and for other types, including other function properties structs
        // with the same Level.
        return obj is StartToInt32OrNullFunctionExpressionProperties properties && Equals(properties);
    }

    public readonly bool Equals(StartToInt32OrNullFunctionExpressionProperties other)
    {
        return EqualityComparer<int>.Default.Equals(level, other.level);
    }

    /// <summary>
    /// Allows positional patterns such as p is StartToInt32OrNullFunctionExpressionProperties(var
    /// l) to read Level.
    /// </summary>
    public readonly void Deconstruct(out int Level)
    {
        Level = this.Level;
    }
    #endregion
}
