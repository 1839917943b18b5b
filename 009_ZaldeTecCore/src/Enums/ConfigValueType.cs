namespace ZaldeTec.Core.Enums;

/// <summary>
/// The lowercase names and the numbers 0 to 4 match ExternalConfigValueType.
/// </summary>
public enum ConfigValueType
{
	field = 0,
	
	formula = 1,
	
	filter = 2,
	
	sort = 3,
	
	top = 4,
	
	/// <summary>
	/// A calculated field of the data set: its stored column when it has one (Id), else its formula.
	/// </summary>
	calculation = 5,
}
