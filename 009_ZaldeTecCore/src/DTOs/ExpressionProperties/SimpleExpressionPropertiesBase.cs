/*
 * Stores the common settings of one expression: level, alias, coalesce flag, source fields,
 * aggregate function, a format-based aggregate expression and an id fixed at construction.
 * Expression is rebuilt from AggregateExpression on each read. Equals and GetHashCode cover the
 * same seven stored values, so equal instances hash alike. The copy constructor shares the
 * EntityFields sequence, and DeepCopy is left abstract for derived records.
 */
using System.Linq;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;

namespace ZaldeTec.Core.DTOs.ExpressionProperties;

public abstract record SimpleExpressionPropertiesBase : ISimpleExpressionProperties
{
    /// <summary>
    /// Set only by the constructors and part of equality, so otherwise identical instances with
    /// different ids are unequal.
    /// </summary>
    private readonly ulong _uId;

    protected SimpleExpressionPropertiesBase(int level, string? aliasExpression, bool coalescable,
        IEnumerable<DataSetFields.DataSetFieldDTO>? entityFields, AggregateExpression aggregateExpression,
        ulong uId,
        Enums.GardeBex.AggregateFunctionType aggregateFunctionType)
    {
        Level = level;
        AliasExpression = aliasExpression;
        Coalescable = coalescable;
        EntityFields = entityFields;
        AggregateExpression = aggregateExpression;
        _uId = uId;
        AggregateFunctionType = aggregateFunctionType;
    }

    public int Level { get; }
    public string? AliasExpression { get; set; }
    public bool Coalescable { get; set; }
    public IEnumerable<DataSetFields.DataSetFieldDTO>? EntityFields { get; set; }
    public Enums.GardeBex.AggregateFunctionType AggregateFunctionType { get; set; }
    public AggregateExpression AggregateExpression { get; set; }
    /// <summary>
    /// With AggregateExpressionValue "SUM({0})" and FieldExpression "Price" this yields
    /// "SUM(Price)"; if either is null or empty it yields an empty string, and a format such as
    /// "{1}" throws FormatException.
    /// </summary>
    public string Expression => this.AggregateExpression.ToString();

    public ulong UId => this._uId;

    public abstract IBaseExpressionProperties DeepCopy();

    protected virtual Type EqualityContract => typeof(SimpleExpressionPropertiesBase);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // Each step multiplies the running hash by -1521134295 and adds the next value's hash; a
        // null alias or null fields add 0, and EntityFields hashes as an object, not by its
        // elements.
        return ((((((this.EqualityContract.GetHashCode() * -1521134295 + this.Level.GetHashCode()) * -1521134295 +
                   EqualityComparer<string?>.Default.GetHashCode(this.AliasExpression!)) * -1521134295 +
                  this.Coalescable.GetHashCode()) * -1521134295 +
                 EqualityComparer<IEnumerable<DataSetFields.DataSetFieldDTO>?>.Default.GetHashCode(
                     this.EntityFields!)) * -1521134295 +
                EqualityComparer<Enums.GardeBex.AggregateFunctionType>.Default.GetHashCode(this.AggregateFunctionType))
               * -1521134295 +
               EqualityComparer<AggregateExpression>.Default.GetHashCode(this.AggregateExpression)) * -1521134295 +
               EqualityComparer<ulong>.Default.GetHashCode(this._uId);
    }

    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack when
        // printing recurses deeply.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Level = ");
        builder.Append(this.Level);
        builder.Append(", AliasExpression = ");
        builder.Append((object?)this.AliasExpression!);
        builder.Append(", Coalescable = ");
        builder.Append(this.Coalescable);
        builder.Append(", EntityFields = ");
        // Prints the sequence object's ToString, not its fields.
        builder.Append(this.EntityFields);
        builder.Append(", AggregateFunctionType = ");
        builder.Append(this.AggregateFunctionType.ToString());
        builder.Append(", AggregateExpression = ");
        builder.Append(this.AggregateExpression.ToString());
        builder.Append(", Expression = ");
        builder.Append((object?)this.Expression);
        builder.Append(", UId = ");
        builder.Append(this.UId.ToString());
        // Returning true makes ToString add a space before the closing brace.
        return true;
    }

    public override string ToString()
    {
        var stringBuilder = new System.Text.StringBuilder();
        // Derived instances print under this base name unless they override ToString, e.g.
        // "SimpleExpressionPropertiesBase { Level = 1, ... UId = 7 }".
        stringBuilder.Append(nameof(SimpleExpressionPropertiesBase));
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <inheritdoc />
    public virtual bool Equals(SimpleExpressionPropertiesBase? other)
    {
        // The same reference is equal at once; otherwise null, a different EqualityContract or any
        // differing member means unequal, and two distinct List instances holding the same fields
        // are unequal.
        return ((object)this == other) || (other is not null && this.EqualityContract == other.EqualityContract &&
                                   EqualityComparer<int>.Default.Equals(this.Level, other.Level) &&
                                   EqualityComparer<string?>.Default.Equals(this.AliasExpression!,
                                       other.AliasExpression!) &&
                                   EqualityComparer<bool>.Default.Equals(this.Coalescable, other.Coalescable) &&
                                   EqualityComparer<IEnumerable<DataSetFields.DataSetFieldDTO>?>.Default.Equals(
                                       this.EntityFields!, other.EntityFields!) &&
                                   EqualityComparer<Enums.GardeBex.AggregateFunctionType>.Default.Equals(
                                       this.AggregateFunctionType, other.AggregateFunctionType) &&
                                   EqualityComparer<AggregateExpression>.Default.Equals(this.AggregateExpression,
                                       other.AggregateExpression) && EqualityComparer<ulong>.Default.Equals(this._uId,
                                       other._uId));
    }

    /// <summary>
    /// Copies are shallow: the EntityFields sequence is shared, so changing it affects both the
    /// original and the copy.
    /// </summary>
    protected SimpleExpressionPropertiesBase(SimpleExpressionPropertiesBase original)
    {
        this.Level = original.Level;
        this.AliasExpression = original.AliasExpression;
        this.Coalescable = original.Coalescable;
        this.EntityFields = original.EntityFields;
        this.AggregateExpression = original.AggregateExpression;
        this.AggregateFunctionType = original.AggregateFunctionType;
        // The id is copied too, so a fresh copy equals its original.
        this._uId = original._uId;
    }
}
