/*
 * Immutable record grouping calendar settings: type, minimum and maximum date strings, and an
 * optional field id.
 */
namespace ZaldeTec.ViewModels.Model;

public sealed record ApplicationModelTableCalendarData
{
	public string MinDate
	{
		get;
		init => field = value;
	}

	public string MaxDate
	{
		get;
		init => field = value;
	}

	public int? FieldId
	{
		get;
		init => field = value;
	}

	public string Type
	{
		get;
		init => field = value;
	}
}
