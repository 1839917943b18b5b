/*
 * Value-style key built from an expression, an application id, data and RLS filter groups,
 * variable overrides and a SQL-mode flag. Equals and GetHashCode compare and hash these field by
 * field, using nested private comparers for filter groups, single filters and overrides. List
 * comparisons depend on order, and a null list counts as equal to an empty one. ToStringKey turns
 * the hash into a string, and a plain VariableKey refuses to equal a FiltersKey.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.Variables;

public class VariableKey
{
	/// <summary>
	/// Both shared comparers have no fields of their own, so one static instance can serve every
	/// key.
	/// </summary>
	private static readonly DataFilterGroupEqualityComparer _dataFilterGroupEqualityComparer = new DataFilterGroupEqualityComparer();

	private static readonly DataFilterEqualityComparer _dataFilterEqualityComparer = new DataFilterEqualityComparer();

	public string Expression { get; init; }

	public int ApplicationId { get; init; }
	
	public List<DataFilterGroup> DataFilters { get; init; }
	public List<DataFilterGroup> RlsFilters { get; init; }
	public List<VariableOverride> VariableOverrides { get; init; }
	/// <summary>
	/// Defaults to false, but null is still allowed; it is compared and hashed as its own value.
	/// </summary>
	public bool? IsSqlMode { get; init; } = false;

	public override int GetHashCode()
	{
		// Mixes each field in with the 17/23 multiply-and-add scheme in list order, so reordering
		// filters changes the hash, just as SequenceEqual in Equals is order-sensitive. Null lists
		// add nothing, so a null list and an empty list hash alike.
		var hash = 17;

		hash = hash * 23 + Expression.GetHashCode();
		hash = hash * 23 + ApplicationId.GetHashCode();

		DataFilters?.ForEach(x =>
		{
			hash = hash * 23 + _dataFilterGroupEqualityComparer.GetHashCode(x);
		});
		
		RlsFilters?.ForEach(x =>
		{
			hash = hash * 23 + _dataFilterGroupEqualityComparer.GetHashCode(x);
		});
		
		VariableOverrides?.ForEach(x =>
		{
			hash = hash * 23 + new DataConfigVariableOverrideEqualityComparer().GetHashCode(x);
		});

		// Null adds 0, false adds 17*(0+1)=17 and true adds 17*(1+1)=34, so the three states give
		// different hashes.
		hash += IsSqlMode is null ? 0 : 17 * (IsSqlMode.GetHashCode() + 1);
		
		return hash;
	}

	public override bool Equals(object obj)
	{
		// We need to use the extended class FiltersKey
		if (obj is FiltersKey)
		{
			return false;
		}

		var other = obj as VariableKey;

		return other != null && (IsSqlMode == other.IsSqlMode 
		&& Expression == other.Expression 
		&& ApplicationId == other.ApplicationId 
		&& AreFiltersEqual(DataFilters, other.DataFilters)
		&& AreFiltersEqual(RlsFilters, other.RlsFilters) 
		&& AreVariableOverridesEqual(VariableOverrides, other.VariableOverrides));
	}

	/// <summary>
	/// A null list compared with an empty one gives lengths 0 and 0 and returns true. A null list
	/// against a non-empty one returns false, and otherwise the groups are compared pairwise in
	/// order.
	/// </summary>
	protected bool AreFiltersEqual(List<DataFilterGroup> first, List<DataFilterGroup> second)
	{
		var firstLength = first?.Count ?? 0;
		var secondLength = second?.Count ?? 0;

		if (firstLength == 0 && secondLength == 0) 
		{
			return true;
		}

		if (first == null || second == null)
		{
			return false;
		}

		return first.SequenceEqual(second, _dataFilterGroupEqualityComparer);
	}

	/// <summary>
	/// String hash codes in .NET vary from one process run to the next, so this key is only
	/// comparable within one process.
	/// </summary>
	public string ToStringKey()
	{
		return GetHashCode().ToString();
	}

	protected bool AreVariableOverridesEqual(List<VariableOverride> first, List<VariableOverride> second)
	{
		var firstLength = first?.Count ?? 0;
		var secondLength = second?.Count ?? 0;

		if (firstLength == 0 && secondLength == 0)
		{
			return true;
		}

		if (first == null || second == null)
		{
			return false;
		}

		return first.SequenceEqual(second, new DataConfigVariableOverrideEqualityComparer());
	}

	private class DataFilterGroupEqualityComparer : IEqualityComparer<DataFilterGroup>
	{
		public bool Equals(DataFilterGroup x, DataFilterGroup y)
		{
			// A null group on either side makes the pair unequal.
			if (x == null || y == null)
			{
				return false;
			}

			return x.JoinType == y.JoinType 
			&& x.DataFilters.SequenceEqual(y.DataFilters, _dataFilterEqualityComparer);
		}

		public int GetHashCode(DataFilterGroup obj)
		{
			var hash = 17;

			// HasValue is mixed in first, so a null JoinType (false, 0) hashes differently from an
			// explicit default value (true, 1).
			hash = hash * 23 + obj.JoinType.HasValue.GetHashCode();
			hash = hash * 23 + (obj.JoinType ?? default).GetHashCode();

			obj.DataFilters?.ForEach(x => {
				hash = hash * 23 + _dataFilterEqualityComparer.GetHashCode(x);
			});

			return hash;
		}
	}

	private class DataFilterEqualityComparer : IEqualityComparer<DataConfigItem>
	{
		public bool Equals(DataConfigItem x, DataConfigItem y)
		{
			if (x == null || y == null)
			{
				return false;
			}

			// Two filters match only if their type, join, id and values, in the same order, all
			// agree.
			return x.Properties.FilterType == y.Properties.FilterType 
			&& x.Properties.Join == y.Properties.Join
			&& x.Properties.Id == y.Properties.Id
			&& x.Properties.Values.SequenceEqual(y.Properties.Values);
		}

		public int GetHashCode(DataConfigItem obj)
		{
			var hash = 17;

			hash = hash * 23 + obj.Properties.FilterType.HasValue.GetHashCode();
			hash = hash * 23 + (obj.Properties.FilterType ?? default).GetHashCode();
			hash = hash * 23 + obj.Properties.Join.HasValue.GetHashCode();
			hash = hash * 23 + (obj.Properties.Join ?? default).GetHashCode();
			hash = hash * 23 + obj.Properties.Id.GetHashCode();

			obj.Properties.Values.ForEach(x => {
				hash = hash * 23 + x.GetHashCode();
			});

			return hash;
		}
	}

	private class DataConfigVariableOverrideEqualityComparer : IEqualityComparer<VariableOverride>
	{
		public bool Equals(VariableOverride x, VariableOverride y)
		{
			if (x == null || y == null)
			{
				return false;
			}

			return x.ExpressionId == y.ExpressionId && string.Equals(x.Value, y.Value) && string.Equals(x.Title, y.Title);
		}

		public int GetHashCode(VariableOverride obj)
		{
			// The three parts are added together, so the hash ignores which field holds which
			// value. Equal overrides still hash the same.
			return (obj.ExpressionId.GetHashCode()) +
				(obj.Value?.GetHashCode() ?? 0) +
				(obj.Title?.GetHashCode() ?? 0);
		}
	}
}
