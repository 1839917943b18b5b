/*
 * Holds a view's page size and page number, read and written as JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DataItemViewPager
{
	[JsonPropertyName("size")]
	public int Size { get; set; }
	[JsonPropertyName("page")]
	public int Page { get; set; }
}
