/*
 * Turns lists of SecurityFilter rules into LINQ predicate lambdas over an entity type T.
 * GetExpression first expands substring filters with a null guard in CheckFilters, then folds the
 * list through GetGroupExpression, and each rule becomes one comparison in GetConditionExpression.
 * There, the dotted attribute path becomes a member access, and the string values are parsed into
 * constants of the member's type. The comparison itself comes from the conditionOperators table
 * filled by the constructor. A DataConfigItem overload maps dashboard items to filters with
 * AutoMapper first, and a few static helpers classify filter and field types or OR-join finished
 * predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Automapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Models;

namespace ZaldeTec.Infrastructure.Helpers
{
	public sealed class FilterBuilder
	{
		private readonly Dictionary<string, Func<JsonElement, object>> customParsers = new();

		/// <summary>
		/// Builds the per-instance mapper and operator table. Every FilterType that reaches
		/// GetConditionExpression needs an entry here, because a missing key makes the dictionary
		/// lookup throw KeyNotFoundException.
		/// </summary>
		public FilterBuilder()
		{
			var config = new MapperConfiguration(cfg => { cfg.AddProfile<RestrictionProfile>(); });

			_mapper = new Mapper(config);

			var stringContainsMethodInfo = typeof(string).GetMethod("Contains", [typeof(string)])!;
			var stringStartsWithMethodInfo = typeof(string).GetMethod("StartsWith", [typeof(string)])!;
			var stringEndsWithMethodInfo = typeof(string).GetMethod("EndsWith", [typeof(string)])!;

			// Substring operators lower both sides, so Contains "AB" matches "xaby".
			// BooleanEquals, BooleanNotEquals and IsNotNull reuse Equal and NotEqual because
			// GetConditionExpression gives them a null right operand.
			this.conditionOperators = new Dictionary<FilterType, ConditionExpression>
			{
				{ FilterType.LowerThan, ConditionExpression.Make(Expression.LessThan) },
				{ FilterType.LowerThanOrEqualTo, ConditionExpression.Make(Expression.LessThanOrEqual) },
				{ FilterType.GreaterThan, ConditionExpression.Make(Expression.GreaterThan) },
				{ FilterType.GreaterThanOrEqualTo, ConditionExpression.Make(Expression.GreaterThanOrEqual) },
				{ FilterType.EqualTo, ConditionExpression.Make(Expression.Equal) },
				{ FilterType.NotEqualTo, ConditionExpression.Make(Expression.NotEqual) },
				{ FilterType.BooleanEquals, ConditionExpression.Make(Expression.Equal) },
				{ FilterType.BooleanNotEquals, ConditionExpression.Make(Expression.NotEqual) },
				{ FilterType.In, ConditionExpression.Make(CreateIn()) },
				{ FilterType.NotIn, ConditionExpression.Make(CreateNotIn()) },
				{ FilterType.Contains, ConditionExpression.Make((a, b) => MakeExpressionWithToLowerCall(a, b, stringContainsMethodInfo)) },
				{ FilterType.NotContains, ConditionExpression.Make((a, b) => Expression.Not(MakeExpressionWithToLowerCall(a, b, stringContainsMethodInfo))) },
				{ FilterType.StartWith, ConditionExpression.Make((a, b) => MakeExpressionWithToLowerCall(a, b, stringStartsWithMethodInfo)) },
				{ FilterType.NotStartWith, ConditionExpression.Make((a, b) => Expression.Not(MakeExpressionWithToLowerCall(a, b, stringStartsWithMethodInfo))) },
				{ FilterType.EndWith, ConditionExpression.Make((a, b) => MakeExpressionWithToLowerCall(a, b, stringEndsWithMethodInfo)) },
				{ FilterType.NotEndWith, ConditionExpression.Make((a, b) => Expression.Not(MakeExpressionWithToLowerCall(a, b, stringEndsWithMethodInfo))) },
				{ FilterType.Between, ConditionExpression.Make(CreateBetween()) },
				{ FilterType.IsNotNull, ConditionExpression.Make(Expression.NotEqual) }
			};
		}

		/// <summary>
		/// Produces a.ToLower().info(b.ToLower()). A null member value evaluated in memory would
		/// throw NullReferenceException, and the guard CheckFilters adds keeps that from happening.
		/// </summary>
		private MethodCallExpression MakeExpressionWithToLowerCall(Expression a, Expression b, MethodInfo info)
		{
			var loweredA = Expression.Call(a, "ToLower", null);
			var loweredB = Expression.Call(b, "ToLower", null);
			return Expression.Call(loweredA, info, loweredB);
		}

		/// <summary>
		/// The o argument is not read; it only lets a caller fix T by passing an instance, such as
		/// one of an anonymous type.
		/// </summary>
		public Expression<Func<T, bool>> GetExpression<T>(List<SecurityFilter> securityFilters, T o) => GetExpression<T>(securityFilters);

		public Expression<Func<T, bool>> GetExpression<T>(List<SecurityFilter> securityFilters)
		{
			var obj = Expression.Parameter(typeof(T));

			var filters = CheckFilters(securityFilters, obj);

			return Expression.Lambda<Func<T, bool>>(GetExpressionMain(obj, filters, 0), obj);
		}

		/// <summary>
		/// Returns a new list. Most filters pass through as the same instances. Contains,
		/// NotContains, StartWith and EndWith on a string member instead become two entries: a
		/// BooleanNotEquals guard, which GetConditionExpression turns into member != null and which
		/// takes the original Join, then a clone joined to it with And. Filters of those four types
		/// on a member that is not a string are not added. Example: [Name Contains "x" joined Or]
		/// becomes [Name != null joined Or, Name Contains "x" joined And].
		/// </summary>
		public List<SecurityFilter> CheckFilters(List<SecurityFilter> securityFilters, ParameterExpression param)
		{
			var filteredFilters = new List<SecurityFilter>();
			for (var i = 0; i < securityFilters.Count; i++)
			{
				var filter = securityFilters[i];
				if (filter.FilterType is FilterType.Contains or FilterType.NotContains or FilterType.StartWith or FilterType.EndWith)
				{
					var buildFilterAtributeName = GetFilterAtributeName(filter);
					var propertyOrField = GetPropertyOrField(param, buildFilterAtributeName);
					if (propertyOrField.Type == typeof(string))
					{
						var isNullFilter = new SecurityFilter
						{
							Attribute = filter.Attribute,
							FilterType = FilterType.BooleanNotEquals,
							Join = filter.Join,
							Values = ["null"]
						};
						filteredFilters.Add(isNullFilter);

						// Cloning leaves the caller's filter unchanged when the Join is set to
						// And.
						var nextFilter = (SecurityFilter)filter.Clone();
						nextFilter.Join = FilterJoinType.And;
						filteredFilters.Add(nextFilter);
					}
				}
				else
				{
					filteredFilters.Add(filter);
				}
			}

			return filteredFilters;
		}

		/// <summary>
		/// Renames a few attributes to member paths; any other attribute is used as is, and dotted
		/// names are walked by GetPropertyOrField.
		/// </summary>
		private static string GetFilterAtributeName(SecurityFilter filter)
		{
			return filter.Attribute switch
			{
				"UsersAuditLog.ModifiedBy" => "ModifiedBy",
				"UserLicenseReference.UserLicense.LicenseType" => "UserLicense.LicenseType",
				"Resource.Id" => "Id",
				"Owner" => "OwnerId",
				_ => filter.Attribute
			};
		}

		
		/// <summary>
		/// Each mapped filter is pointed at a fixed member, whatever attribute the mapping
		/// produced: In and NotIn test Id, and all other types test ColumnAlias.
		/// </summary>
		public Expression<Func<T, bool>> GetExpression<T>(IEnumerable<DataConfigItem> filters)
		{
			var securityFilters = _mapper.Map<IEnumerable<SecurityFilter>>(filters.Select(x => x.Properties));
			foreach (var securityFilter in securityFilters)
			{
				if (securityFilter.FilterType is FilterType.In or FilterType.NotIn) securityFilter.Attribute = "Id";
				else securityFilter.Attribute = "ColumnAlias";
			}

			return GetExpression<T>(securityFilters.ToList());
		}

		/// <summary>
		/// Exposes Name and Owner string filters for two entity types; for Application, Owner binds
		/// to OwnerId.
		/// </summary>
		private class ResourceQueryFilter(SecurityFilter filter) :
			IQueryFilter<Directory>,
			IQueryFilter<Models.Application>
		{
			public StringFilter Name { get; set; }
			public StringFilter Owner { get; set; }

			IEnumerable<Expression<Func<Directory, bool>>> IQueryFilter<Directory>.GetFilters()
			{
				return this.Bind<Directory>(bindings =>
				{
					bindings.Add(Name, d => d.Name);
				});
			}

			IEnumerable<Expression<Func<Models.Application, bool>>> IQueryFilter<Models.Application>.GetFilters()
			{
				return this.Bind<Models.Application>(bindings =>
				{
					bindings.Add(Name, d => d.Name);
					bindings.Add(Owner, d => d.OwnerId);
				});
			}

		}

		/// <summary>
		/// Returns an in-memory test, not an expression: the value must lie strictly between the
		/// first two list entries, so 5 with [1, 10] is true and 1 is false. The list type follows
		/// the value's runtime type name: Int32 needs List&lt;int&gt;, DateTimeOffset needs
		/// List&lt;DateTimeOffset?&gt;, and anything else is treated as DateTime. A mismatched list
		/// throws InvalidCastException, and a null on either side gives false.
		/// </summary>
		private static Func<object, object, bool> CreateBetween()
		{
			return (a, b) =>
			{
				if (a == null || b == null) return false;

				switch (a.GetType().Name)
				{
					case "Int32":
						if (b is not List<int> list) throw new InvalidCastException();
						var intValue = (int)a;
						return list[0] < intValue && intValue < list[1];

					case "DateTimeOffset":
						if (b is not List<DateTimeOffset?> dateTimeOffsetList) throw new InvalidCastException();
						var dtoValue = (DateTimeOffset)a;
						return dateTimeOffsetList[0] < dtoValue && dtoValue < dateTimeOffsetList[1];
					
					default:
						if (b is not List<DateTime> dateTimeList) throw new InvalidCastException();
						var dtValue = (DateTime)a;
						return dateTimeList[0] < dtValue && dtValue < dateTimeList[1];
				}
				
			};
		}

		/// <summary>
		/// Builds b.Contains(a), with b the list constant and a the member. Contains is looked up
		/// on List of the member's type so it matches the list BuildCast made, e.g.
		/// List&lt;int&gt;.Contains(int) for an int Id.
		/// </summary>
		private static Expression CreateContains(Expression a, Expression b)
		{
			MethodInfo method = typeof(ExpressionBuilder)
				.GetMethod(nameof(ExpressionBuilder.BuildContains))!.MakeGenericMethod(a.Type);
			return Expression.Call(b, (MethodInfo)method.Invoke(new ExpressionBuilder(), null), a);
		}

		private static Func<Expression, Expression, Expression> CreateIn()
		{
			return (a, b) => CreateContains(a, b);
		}

		private static Func<Expression, Expression, Expression> CreateNotIn()
		{
			return (a, b) => Expression.Not(CreateContains(a, b));
		}

		
		/// <summary>
		/// Reflection targets whose type argument is picked at run time from a member's type.
		/// </summary>
		public sealed class ExpressionBuilder
		{
			/// <summary>
			/// Expects an object[]; an element not of type T throws InvalidCastException.
			/// </summary>
			public ConstantExpression BuildCast<T>(object parameter)
			{
				return Expression.Constant(((object[])parameter).Cast<T>().ToList());
			}

			public MethodInfo BuildContains<T>()
			{
				return typeof(List<T>).GetMethod(nameof(List<T>.Contains), [typeof(T)])!;
			}
		}

		/// <summary>
		/// Chooses the right operand from the parsed values by filter type. Between, In and NotIn
		/// keep the whole array. The null-check types use null. All others use the first value
		/// only.
		/// </summary>
		private Expression GetConditionExpression(ParameterExpression @object, SecurityFilter filter)
		{
			var propertyOrFieldName = GetFilterAtributeName(filter);
			Expression propertyOrField = GetPropertyOrField(@object, propertyOrFieldName);

			var parameter = GetParameter(propertyOrFieldName, propertyOrField.Type, filter.Values);
			object? param;
			if (filter.FilterType == FilterType.Between)
			{
				param = parameter;
			}
			else if (filter.FilterType is FilterType.In or FilterType.NotIn)
			{
				// A "*" value means "any value". The rewrite changes FilterType on the caller's
				// filter, so building again from the same list no longer sees In or NotIn.
				// ZaldeTecUser members are tested with != "*", and other members with > 0.
				if (filter.Values.Contains("*"))
				{
					if (@object.Type.Name == "ZaldeTecUser")
					{
						filter.FilterType = FilterType.BooleanNotEquals;
						param = "*";
					}
					else
					{
						filter.FilterType = FilterType.GreaterThan;
						param = 0;
					}
				}
				else
				{
					param = parameter;
				}
			}
			else if (filter.FilterType is FilterType.BooleanEquals or FilterType.BooleanNotEquals or FilterType.IsNotNull)
			{
				// Values are ignored here, so BooleanEquals with ["true"] still compares the
				// member with null.
				param = null;
			}
			else
			{
				// An empty Values list throws IndexOutOfRangeException here.
				param = parameter[0];
			}

			// For UserName, the member and values are both lowered, so EqualTo "Alice" matches a
			// stored "ALICE". A null single value becomes "", and array elements are changed in
			// place in the array GetParameter built.
			if (filter.Attribute is "UserName" && filter.FilterType is
					FilterType.Contains or
					FilterType.NotContains or
					FilterType.StartWith or
					FilterType.NotStartWith or
					FilterType.EndWith or
					FilterType.NotEndWith or
					FilterType.In or
					FilterType.NotIn or
					FilterType.EqualTo or
					FilterType.NotEqualTo)
			{
				var mi = typeof(string).GetMethod("ToLower", new Type[] { })!;
				propertyOrField = Expression.Call(propertyOrField, mi);
				if (param is object[] parameters)
				{
					for (int i = 0; i < parameters.Length; i++)
					{
						parameters[i] = parameters[i]?.ToString()?.ToLower();
					}
				}
				else
				{
					param = param?.ToString()?.ToLower() ?? "";
				}
			}

			return GetConditionExpression(@object, filter.FilterType, propertyOrField, param);
		}

		/// <summary>
		/// An object[] becomes a List of the member's type via BuildCast. A nullable member gets a
		/// constant of that nullable type, because expression comparisons need both sides to share
		/// a type, and an int constant would not match an int? member. Any other constant takes the
		/// value's runtime type.
		/// </summary>
		private Expression GetConditionExpression(ParameterExpression @object, FilterType @operator,
			Expression propertyOrField, object? parameter)
		{
			ConstantExpression rightOperand;
			if (parameter is object[])
			{
				object[] @params = { parameter };
				rightOperand = (ConstantExpression)typeof(ExpressionBuilder)
					.GetMethod(nameof(ExpressionBuilder.BuildCast))!
					.MakeGenericMethod(propertyOrField.Type)
					.Invoke(new ExpressionBuilder(), @params)!;
			}
			else if (IsNullableType(propertyOrField.Type))
			{
				rightOperand = Expression.Constant(parameter, propertyOrField.Type);
			}
			else
			{
				rightOperand = Expression.Constant(parameter);
			}

			var expr = conditionOperators[@operator];

			return expr.Make(propertyOrField, rightOperand);
		}

		private static bool IsNullableType(Type t)
		{
			return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);
		}

		/// <summary>
		/// Exactly one filter becomes a single condition; longer lists go to GetGroupExpression. An
		/// empty list also goes there and throws ArgumentOutOfRangeException on filter[0].
		/// </summary>
		private Expression GetExpressionMain(ParameterExpression @object, List<SecurityFilter> filters, int index)
		{
			if (index == filters.Count() - 1)
			{
				return GetConditionExpression(@object, filters[index]);
			}

			return GetGroupExpression(@object, filters);
		}

		/// <summary>
		/// Nests to the right: each condition is joined to everything after it by the next filter's
		/// Join, and the first filter's Join is never read. Example: [A, B joined Or, C joined And]
		/// gives A || (B &amp;&amp; C). A Join other than And or Or throws NotImplementedException.
		/// </summary>
		private Expression GetGroupExpression(ParameterExpression @object, List<SecurityFilter> filter, int index = 0)
		{
			if (index == filter.Count - 1)
				return GetConditionExpression(@object, filter[index]);

			Expression expr = GetConditionExpression(@object, filter[index]);

			return filter[index + 1].Join switch
			{
				FilterJoinType.And =>
					Expression.MakeBinary(ExpressionType.AndAlso, expr, GetGroupExpression(@object, filter, index + 1)),
				FilterJoinType.Or =>
					Expression.MakeBinary(ExpressionType.OrElse, expr, GetGroupExpression(@object, filter, index + 1)),
				_ => throw new NotImplementedException()
			};
		}

		private object?[] GetParameter(string propertyOrFieldName, Type propertyOrFieldType, List<string> values)
		{
			return ParseConstant( propertyOrFieldType, values);
		}

		/// <summary>
		/// Walks the path one member at a time, so "UserLicense.LicenseType" gives
		/// obj.UserLicense.LicenseType; an unknown name makes Expression.PropertyOrField throw
		/// ArgumentException.
		/// </summary>
		private Expression GetPropertyOrField(ParameterExpression @object, string propertyOrFieldName)
		{
			Expression result = @object;
			var parts = propertyOrFieldName.Split('.');
			foreach (var part in parts)
			{
				result = Expression.PropertyOrField(result, part);
			}

			return result;
		}

		private object?[] ParseConstant(Type propertyOrFieldType, List<string> values)
		{
			// Keeps value order, so the array lines up with filter.Values.
			return values.Select(item => ParseElementConstant(propertyOrFieldType, item)).ToArray();
		}
		
		private static string GetCoreTypeName(Type type)
		{
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				return Nullable.GetUnderlyingType(type)!.Name;
			return type.Name;
		}
		
		/// <summary>
		/// "*" becomes 0 for every member type. Nullable DateTime values get Utc kind without
		/// shifting the clock time, and "true" or "false" becomes a bool for any nullable type.
		/// Values these checks do not parse fall through to the checks below.
		/// </summary>
		private object? ParseElementConstant(Type propertyOrFieldType, string el)
		{
			if (el == "*") return 0;

			if (IsNullableType(propertyOrFieldType))
			{
				var propName = GetCoreTypeName(propertyOrFieldType);
				if (propName is "DateTime" && DateTime.TryParse(el, out var dateTime))
				{
					dateTime = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
					return dateTime;
				}

				if (propName is "DateTimeOffset" && DateTimeOffset.TryParse(el, out var dateTimeOffset)) return dateTimeOffset;

				if (bool.TryParse(el, out var boolValue)) return boolValue;
			}

			// Enum.Parse throws ArgumentException on an unknown name.
			if (propertyOrFieldType.IsEnum) return Enum.Parse(propertyOrFieldType, el);

			// Offsets are converted, so 10:00 at +02:00 becomes 08:00 UTC.
			if (propertyOrFieldType.Name == "DateTime") return DateTimeOffset.Parse(el).UtcDateTime;

			if (propertyOrFieldType.Name == "DateTimeOffset") return Convert.ChangeType(el, propertyOrFieldType);

			// "12" becomes 12; text that does not parse throws FormatException.
			if (propertyOrFieldType.Name == "Int32") return Convert.ChangeType(el, propertyOrFieldType);

			if (propertyOrFieldType.Name == "Boolean") return Convert.ChangeType(el, propertyOrFieldType);

			return el;
		}

		private readonly Dictionary<FilterType, ConditionExpression> conditionOperators;
		private readonly IMapper _mapper;

		/// <summary>
		/// Keeps key order and falls back to the key itself when it is missing or maps to null:
		/// {"a": "x"} with keys [a, b] gives [x, b].
		/// </summary>
		public static List<string> GetValuesFromDictionary(Dictionary<string, string> dictionary, IEnumerable<string> keys)
		{
			var values = new List<string>();
			foreach (var keyToCheck in keys)
			{
				dictionary.TryGetValue(keyToCheck, out var value);
				values.Add(value ?? keyToCheck);
			}

			return values;
		}

		/// <summary>
		/// True only for Varchar, Unknown, Image and Html fields.
		/// </summary>
		public static bool UseLikeOperator(DataSetFieldDataType type)
		{
			if (type is DataSetFieldDataType.Varchar or DataSetFieldDataType.Unknown or DataSetFieldDataType.Image or DataSetFieldDataType.Html)
				return true;

			return false;
		}

		/// <summary>
		/// True for In, NotIn, the four range comparisons and Between; EqualTo and all other types
		/// give false.
		/// </summary>
		public static bool IsExactValueFilter(FilterType type)
		{
			return type switch
			{
				FilterType.In or FilterType.NotIn =>
					true,
				FilterType.LowerThan or FilterType.LowerThanOrEqualTo or
					FilterType.GreaterThan or FilterType.GreaterThanOrEqualTo or FilterType.Between =>
					true,
				_ => false
			};
		}

		/// <summary>
		/// No expressions gives an always-false lambda. Otherwise each lambda is invoked on one
		/// shared parameter rather than merged, and the calls are OR-ed left to right, so three
		/// inputs give (e0(x) || e1(x)) || e2(x).
		/// </summary>
		public static Expression<Func<T, bool>> CombineExpressionsOr<T>(params Expression<Func<T, bool>>[] expressions)
		{
			if (expressions.Length == 0)
			{
				return x => false;
			}

			var parameter = Expression.Parameter(typeof(T));

			var body = expressions
				.Select(expr => Expression.Invoke(expr, parameter))
				.ToArray();

			Expression combined = body[0];
			for (int i = 1; i < body.Length; i++)
			{
				combined = Expression.OrElse(combined, body[i]);
			}

			return Expression.Lambda<Func<T, bool>>(combined, parameter);
		}
	}
}
