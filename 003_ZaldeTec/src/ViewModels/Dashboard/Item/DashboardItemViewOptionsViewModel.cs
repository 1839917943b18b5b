/*
 * Serializes a dashboard item's view options as JSON: paging, drill, subtotals and empty/zero
 * hiding. Several nullable options are left out of the output when null, and enums are written as
 * strings. CheckValues normalizes the pager before it is used.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DashboardItemViewOptionsViewModel
{
	[JsonPropertyName("pager")]
	public DataItemViewPager? Pager { get; set; }
	[JsonPropertyName("rowPagination")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public DataItemViewOffsetPager? RowPagination { get; set; }
	[JsonPropertyName("autodrill")]
	[JsonConverter(typeof(StringNullableEnumConverter<AutoDrillType?>))]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public AutoDrillType? Autodrill { get; set; }
	[JsonPropertyName("drill")]
	public DrillOptionsViewModel? Drill { get; set; }

	[JsonPropertyName("subtotals")]
	public SubtotalsOptionsViewModel? Subtotals { get; set; }
	[JsonPropertyName("hideEmptyDimensions")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? HideEmptyDimensions { get; set; }
	[JsonPropertyName("hideZeroMeasures")]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public bool? HideZeroMeasures { get; set; }

	[JsonPropertyName("mustache")]
	public double Mustache { get; set; } = 1.5;

	/// <summary>
	/// Creates a missing pager at page 1 with size maxSize. It then resets any size below 0 or
	/// above maxSize to maxSize, and any page of 0 or less to 1. For example, size 50 with maxSize
	/// 20 becomes 20, and with the default maxSize of 0 every positive size becomes 0.
	/// </summary>
	public void CheckValues(int maxSize = 0) {
		if (Pager == null) {
			Pager = new DataItemViewPager { Size = maxSize, Page = 1 };
		}
		if (Pager.Size > maxSize || Pager.Size < 0) {
			Pager.Size = maxSize;
		}
		if (Pager.Page <= 0) {
			Pager.Page = 1;
		}
	}

	#region Sub-classes

	public sealed class SubtotalsOptionsViewModel
	{
		[JsonPropertyName("columns")]
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public SubtotalsPlacement SubtotalColumnsPlacement { get; set; }
	}

	#endregion Sub-classes
}
