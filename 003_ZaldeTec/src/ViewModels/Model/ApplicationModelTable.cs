/*
 * Immutable record describing one application model table: identity, optional position and size,
 * fields, calendar settings, capability flags and string parameters. Every property is init-only,
 * so a changed copy needs a with expression.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Model;

public sealed record ApplicationModelTable
{
	public int Id
	{
		get;
		init => field = value;
	}

	public string Name
	{
		get;
		init => field = value;
	}

	/// <summary>
	/// Null, not zero, marks an unset value; Y, Width and Height follow the same rule.
	/// </summary>
	public int? X
	{
		get;
		init => field = value;
	}

	public int? Y
	{
		get;
		init => field = value;
	}

	public int? Width
	{
		get;
		init => field = value;
	}

	public int? Height
	{
		get;
		init => field = value;
	}

	/// <summary>
	/// Record equality compares this sequence by reference, so equal contents in different
	/// collections still make tables unequal.
	/// </summary>
	public IEnumerable<ApplicationModelTableField> Fields
	{
		get;
		init => field = value;
	}

	public string CalendarType
	{
		get;
		init => field = value;
	}

	public string CalendarMinDate
	{
		get;
		init => field = value;
	}

	public string CalendarMaxDate
	{
		get;
		init => field = value;
	}

	public int? CalendarFieldId
	{
		get;
		init => field = value;
	}

	public bool IsSchedulePossible
	{
		get;
		init => field = value;
	}

	public bool IsToSacPossible
	{
		get;
		init => field = value;
	}

	/// <summary>
	/// Bound to the JSON key params instead of the property name.
	/// </summary>
	[JsonPropertyName("params")]
	public IReadOnlyDictionary<string, string> Parameters
	{
		get;
		init => field = value;
	}

	/// <summary>
	/// Required like the other four Can flags: initializers must set it, and System.Text.Json
	/// rejects input lacking it.
	/// </summary>
	public required bool CanUpdate
	{
		get;
		init => field = value;
	}

	public required bool CanDelete
	{
		get;
		init => field = value;
	}

	public required bool CanDuplicate
	{
		get;
		init => field = value;
	}

	public required bool CanReplace
	{
		get;
		init => field = value;
	}

	public required bool CanReadDataSource
	{
		get;
		init => field = value;
	}

	public bool IsHidden
	{
		get;
		init => field = value;
	}

	public bool IsCalendar
	{
		get;
		init => field = value;
	}

	public bool IsSac
	{
		get;
		init => field = value;
	}

	public bool IsDirect
	{
		get;
		init => field = value;
	}
}
