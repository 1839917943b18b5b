/*
 * Two sealed records describe a plain aggregate expression on top of
 * SimpleExpressionPropertiesBase. One adds an OperandCount, and the Distinct one adds nothing but
 * the IDistinctExpression interface. DeepCopy in each uses `with` and then gives EntityFields a
 * new list, leaving all other members as the shallow copy holds them. ToString and PrintMembers
 * print the record name and its members in the compiler's record layout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record SimpleExpressionProperties : SimpleExpressionPropertiesBase
{
	public int OperandCount { get; set; }

	/// <summary>
	/// This constructor leaves OperandCount at 0. The overload below chains here and then sets the
	/// count.
	/// </summary>
	public SimpleExpressionProperties(int level, AggregateExpression aggregateExpression, string? alias,
		bool coalescable,
		ulong uId,
		IEnumerable<DataSetFieldDTO> entityFields, AggregateFunctionType aggregateFunctionType) : base(level, alias, coalescable, entityFields, aggregateExpression, uId, aggregateFunctionType)
	{
	}

	public SimpleExpressionProperties(int level, AggregateExpression aggregateExpression, string? alias, bool coalescable, ulong uId,
		IEnumerable<DataSetFieldDTO> entityFields, int operandCount, AggregateFunctionType aggregateFunctionType) : this(level, aggregateExpression, alias,
		coalescable, uId, entityFields, aggregateFunctionType)
	{
		OperandCount = operandCount;
	}

	public override IBaseExpressionProperties DeepCopy()
	{
		// Only EntityFields is rebuilt: the list is new but holds the same elements. Changing the
		// copy's list does not touch the original's.
		return this with {EntityFields = EntityFields.ToList()};
	}
	
	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append("SimpleExpressionProperties");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
			stringBuilder.Append(' ');
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		// The separator is written only if the base printed members. Returning true makes ToString
		// add a space before the closing brace, as in "SimpleExpressionProperties { ...,
		// OperandCount = 2 }".
		if (base.PrintMembers(builder))
			builder.Append(", ");
		builder.Append("OperandCount = ");
		builder.Append(OperandCount);
		return true;
	}
}

public sealed record DistinctSimpleExpressionProperties : SimpleExpressionPropertiesBase, IDistinctExpression
{
	public DistinctSimpleExpressionProperties(int level, AggregateExpression aggregateExpression, string? alias,
		bool coalescable,
		ulong uId,
		IEnumerable<DataSetFieldDTO> entityFields, AggregateFunctionType aggregateFunctionType) : base(level, alias, coalescable, entityFields, aggregateExpression, uId,
		aggregateFunctionType)
	{
	}

	public override IBaseExpressionProperties DeepCopy()
	{
		return this with {EntityFields = EntityFields.ToList()};
	}
	
	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append("DistinctSimpleExpressionProperties");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
			stringBuilder.Append(' ');
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		// This passes the base result through, so when the base prints nothing, ToString yields
		// "DistinctSimpleExpressionProperties { }".
		return base.PrintMembers(builder);
	}
}
