/*
 * Two sealed records hold the settings of a set-analysis aggregate expression on top of
 * SimpleExpressionPropertiesBase: nested lists of filter items, a list of blocked filter ints and
 * an Identifier. Both records carry the same data and code. They differ only in that the Distinct
 * one also implements IDistinctExpression and prints its own name. Each DeepCopy builds a new
 * record with `with` and gives it fresh collections. ToString and PrintMembers follow the layout
 * of compiler-made record printing, with base members printed first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Helpers.Extensions;

namespace ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

public sealed record SetAnalysisExpressionProperties : SimpleExpressionPropertiesBase, ISetAnalysisExpression
{
	/// <summary>
	/// The outer list groups inner lists of filter items. The constructor replaces this empty
	/// default with the caller's own list, not a copy, so later changes by the caller show up here.
	/// </summary>
	public List<List<DataConfigItem>> ExpressionFilters { get; set; } = [];
	public List<int> BlockedFilters { get; set; } = [];
	public Identifiers Identifier { get; set; }

	public SetAnalysisExpressionProperties(int level, AggregateExpression aggregateExpression, string? alias,
		List<List<DataConfigItem>> expressionFilters, List<int> blockedFilters, bool coalescable, Identifiers identifier,
		ulong uId, IEnumerable<DataSetFieldDTO> entityFields, AggregateFunctionType aggregateFunctionType) : base(level, alias,
		coalescable, entityFields, aggregateExpression, uId, aggregateFunctionType)
	{
		ExpressionFilters = expressionFilters;
		BlockedFilters = blockedFilters;
		Identifier = identifier;
	}

	/// <summary>
	/// `with` copies every member shallowly, then the three collections are replaced: the filters
	/// through the DeepCopy extension, and the ints and entity fields as new lists. Adding or
	/// removing items on the copy's lists leaves the original's lists unchanged, while other
	/// reference-type members stay shared.
	/// </summary>
	public override IBaseExpressionProperties DeepCopy()
	{
		return this with
		{
			ExpressionFilters = ExpressionFilters.DeepCopy(),
			BlockedFilters = BlockedFilters.ToList(),
			EntityFields = EntityFields.ToList()
		};
	}

	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append("SetAnalysisExpressionProperties");
		stringBuilder.Append(" { ");
		// PrintMembers always returns true here, so a space always comes before the closing brace,
		// as in "SetAnalysisExpressionProperties { ..., Identifier = X }".
		if (PrintMembers(stringBuilder))
			stringBuilder.Append(' ');
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		// The comma is written only when the base printed members, so no leading separator appears
		// when it printed none.
		if (base.PrintMembers(builder))
			builder.Append(", ");
		builder.Append("ExpressionFilters = ");
		// Appending a List<T> writes its ToString result, which is the type name, not the items.
		builder.Append(ExpressionFilters);
		builder.Append(", BlockedFilters = ");
		builder.Append(BlockedFilters);
		builder.Append(", Identifier = ");
		builder.Append(Identifier.ToString());
		return true;
	}
}

public sealed record DistinctSetAnalysisExpressionProperties : SimpleExpressionPropertiesBase, ISetAnalysisExpression,
	IDistinctExpression
{
	public List<List<DataConfigItem>> ExpressionFilters { get; set; } = [];
	public List<int> BlockedFilters { get; set; } = [];
	public Identifiers Identifier { get; set; }

	public DistinctSetAnalysisExpressionProperties(int level, AggregateExpression aggregateExpression, string? alias,
		List<List<DataConfigItem>> expressionFilters, List<int> blockedFilters, bool coalescable, Identifiers identifier,
		ulong uId, IEnumerable<DataSetFieldDTO> entityFields, AggregateFunctionType aggregateFunctionType) : base(level, alias,
		coalescable, entityFields, aggregateExpression, uId, aggregateFunctionType)
	{
		ExpressionFilters = expressionFilters;
		BlockedFilters = blockedFilters;
		Identifier = identifier;
	}

	public override IBaseExpressionProperties DeepCopy()
	{
		return this with
		{
			ExpressionFilters = ExpressionFilters.DeepCopy(),
			BlockedFilters = BlockedFilters.ToList(),
			EntityFields = EntityFields.ToList()
		};
	}

	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		stringBuilder.Append("DistinctSetAnalysisExpressionProperties");
		stringBuilder.Append(" { ");
		if (PrintMembers(stringBuilder))
			stringBuilder.Append(' ');
		stringBuilder.Append('}');
		return stringBuilder.ToString();
	}

	protected override bool PrintMembers(StringBuilder builder)
	{
		if (base.PrintMembers(builder))
			builder.Append(", ");
		builder.Append("ExpressionFilters = ");
		builder.Append(ExpressionFilters);
		builder.Append(", BlockedFilters = ");
		builder.Append(BlockedFilters);
		builder.Append(", Identifier = ");
		builder.Append(Identifier.ToString());
		return true;
	}
}
