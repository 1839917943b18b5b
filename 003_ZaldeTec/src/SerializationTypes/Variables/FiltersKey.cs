/*
 * Key variant of VariableKey whose Equals matches only other FiltersKey instances. It compares
 * expression, application id, both filter lists and overrides, but ignores IsSqlMode. GetHashCode
 * reuses the base hash.
 */
namespace ZaldeTec.SerializationTypes.Variables;

public sealed class FiltersKey : VariableKey
{
	public override bool Equals(object obj)
	{
		var other = obj as FiltersKey;

		return other != null && (Expression == other.Expression 
		&& ApplicationId == other.ApplicationId 
		&& AreFiltersEqual(DataFilters, other.DataFilters)
		&& AreFiltersEqual(RlsFilters, other.RlsFilters)
		&& AreVariableOverridesEqual(VariableOverrides, other.VariableOverrides));
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
}
