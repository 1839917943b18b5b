/*
 * Turns lists of SecurityFilter objects into LINQ expression trees of the form x => bool over an
 * entity type. Each filter's Attribute is remapped to a member path and walked through
 * dot-separated members, its string Values are parsed to that member's type, and
 * conditionOperators picks a builder by FilterType to produce the comparison. CheckFilters first
 * expands string-matching filters on string members into a not-null test followed by the match
 * itself. Conditions are then nested right to left, each linked to the rest by the Join of the
 * filter after it. Grid items are mapped with AutoMapper into the same pipeline, and static
 * helpers combine finished expressions with Or and classify filter and field types.
 */
using System.Collections;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using ZaldeTec.Automapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Infrastructure.Helpers;

public sealed class FilterBuilder
{
    private readonly Dictionary<string, Func<JsonElement, object>> customParsers = new Dictionary<string, Func<JsonElement, object>>();
    /// <summary>
    /// Maps each FilterType to the builder for its comparison; isnull and notnull reuse Equal and
    /// NotEqual and only differ because GetConditionExpression passes them a null parameter.
    /// </summary>
    private readonly Dictionary<FilterType, ConditionExpression> conditionOperators;
    /// <summary>
    /// Built from RestrictionProfile alone and used only by the DataConfigItem overload of
    /// GetExpression.
    /// </summary>
    private readonly IMapper _mapper;

    /// <summary>
    /// Implements the filter interface explicitly for two entity types, so each GetFilters is
    /// reached only through an IQueryFilter&lt;Directory&gt; or IQueryFilter&lt;Application&gt;
    /// reference; Directory binds only Name, while Application also binds Owner to OwnerId.
    /// </summary>
    private class ResourceQueryFilter : IQueryFilter<Directory>, IQueryFilter<Application>
    {
        public StringFilter Name { get; set; }
        public StringFilter Owner { get; set; }

        public ResourceQueryFilter(SecurityFilter filter)
        {
            
        }

        IEnumerable<Expression<Func<Directory, bool>>> IQueryFilter<Directory>.GetFilters()
        {
            return this.Bind<Directory>(bindings =>
            {
                bindings.Add(Name, d => d.Name);
            });
        }

        IEnumerable<Expression<Func<Application, bool>>> IQueryFilter<Application>.GetFilters()
        {
            return this.Bind<Application>(bindings =>
            {
                bindings.Add(Name, d => d.Name);
                bindings.Add(Owner, d => d.OwnerId);
            });
        }
    }

    public FilterBuilder()
    {
        var config = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<RestrictionProfile>();
        });
        _mapper = new Mapper(config);

        // Each lookup picks the overload taking a single string, so the calls built below match
        // member.Method(value) with string operands.
        var stringContainsMethodInfo = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)]);
        var stringStartsWithMethodInfo = typeof(string).GetMethod(nameof(string.StartsWith), [typeof(string)]);
        var stringEndsWithMethodInfo = typeof(string).GetMethod(nameof(string.EndsWith), [typeof(string)]);

        conditionOperators = new Dictionary<FilterType, ConditionExpression>
        {
            { FilterType.lt, ConditionExpression.Make(Expression.LessThan) },
            { FilterType.lteq, ConditionExpression.Make(Expression.LessThanOrEqual) },
            { FilterType.gt, ConditionExpression.Make(Expression.GreaterThan) },
            { FilterType.gteq, ConditionExpression.Make(Expression.GreaterThanOrEqual) },
            { FilterType.eq, ConditionExpression.Make(Expression.Equal) },
            { FilterType.neq, ConditionExpression.Make(Expression.NotEqual) },
            { FilterType.isnull, ConditionExpression.Make(Expression.Equal) },
            { FilterType.@notnull, ConditionExpression.Make(Expression.NotEqual) },
            { FilterType.@in, ConditionExpression.Make(CreateIn()) },
            { FilterType.notin, ConditionExpression.Make(CreateNotIn()) },
            { FilterType.like, ConditionExpression.Make((a, b) => MakeExpressionWithToLowerCall(a, b, stringContainsMethodInfo)) },
            { FilterType.notlike, ConditionExpression.Make((a, b) => Expression.Not(MakeExpressionWithToLowerCall(a, b, stringContainsMethodInfo))) },
            { FilterType.starts, ConditionExpression.Make((a, b) => MakeExpressionWithToLowerCall(a, b, stringStartsWithMethodInfo)) },
            { FilterType.notstarts, ConditionExpression.Make((a, b) => Expression.Not(MakeExpressionWithToLowerCall(a, b, stringStartsWithMethodInfo))) },
            { FilterType.ends, ConditionExpression.Make((a, b) => MakeExpressionWithToLowerCall(a, b, stringEndsWithMethodInfo)) },
            { FilterType.notends, ConditionExpression.Make((a, b) => Expression.Not(MakeExpressionWithToLowerCall(a, b, stringEndsWithMethodInfo))) },
            { FilterType.between, ConditionExpression.Make(CreateBetween()) },
            { FilterType.notnullstrict, ConditionExpression.Make(Expression.NotEqual) },
        };
    }

    /// <summary>
    /// The name-based Expression.Call finds the parameterless instance ToLower on each operand;
    /// when compiled in memory a null member throws at run time, which is why CheckFilters puts a
    /// not-null test ahead of like, notlike, starts and ends.
    /// </summary>
    private MethodCallExpression MakeExpressionWithToLowerCall(Expression a, Expression b, MethodInfo info)
    {
        MethodCallExpression aCall = Expression.Call(a, "ToLower", null);
        MethodCallExpression bCall = Expression.Call(b, "ToLower", null);
        return Expression.Call(aCall, info, bCall);
    }

    /// <summary>
    /// Delegates to the list overload, with T taken from the type of o.
    /// </summary>
    public Expression<Func<T, bool>> GetExpression<T>(List<SecurityFilter> securityFilters, T o)
    {
        return GetExpression<T>(securityFilters);
    }

    public Expression<Func<T, bool>> GetExpression<T>(List<SecurityFilter> securityFilters)
    {
        // One parameter is shared by every condition, so all member accesses in the combined body
        // read the same element.
        var param = Expression.Parameter(typeof(T));
        
        // Runs before building so the inserted null checks take part in the Join chain like any
        // other filter.
        List<SecurityFilter> updatedSecurityFilters = CheckFilters(securityFilters, param);
        
        return Expression.Lambda<Func<T, bool>>(GetExpressionMain(param, updatedSecurityFilters, 0), param);
    }

    /// <summary>
    /// Builds a new list rather than editing the input. Like, notlike, starts and ends on a string
    /// member become two filters: a notnull check carrying the original Join, then a clone whose
    /// Join is And; filters of those four types on a member that is not a string are left out of
    /// the result, and every other filter is copied unchanged.
    /// </summary>
    public List<SecurityFilter> CheckFilters(List<SecurityFilter> securityFilters, ParameterExpression param)
    {
        var result = new List<SecurityFilter>();

        for (var i = 0; i < securityFilters.Count; i++)
        {
            SecurityFilter securityFilter = securityFilters[i];
            if (securityFilter.FilterType == FilterType.like ||
                securityFilter.FilterType == FilterType.notlike ||
                securityFilter.FilterType == FilterType.starts ||
                securityFilter.FilterType == FilterType.ends)
            {
                string filterAtributeName = GetFilterAtributeName(securityFilter);
                // Resolving the path throws ArgumentException when a member does not exist on the
                // parameter type.
                string propertyAtributeName = GetPropertyOrField(param, filterAtributeName).Type.Name;
                
                if (propertyAtributeName == typeof(string).Name)
                {
                    SecurityFilter nullChecker = new SecurityFilter
                    {
                        Attribute = securityFilter.Attribute,
                        FilterType = FilterType.@notnull,
                        Join = securityFilter.Join,
                        Values = new List<string>{"null"}
                    };
                    
                    // Cloned so that resetting Join does not change the caller's filter object.
                    SecurityFilter stringChecker = securityFilter.Clone();
                    // And ties the match to the null check just before it, so a row only reaches
                    // the ToLower call when the member has a value.
                    stringChecker.Join = FilterJoinType.And;

                    result.Add(nullChecker);
                    result.Add(stringChecker);
                }
            }
            else
            {
                result.Add(securityFilter);
            }
        }
        
        return result;
    }

    /// <summary>
    /// Maps attribute paths used by callers onto member paths of the entity; for example "Owner"
    /// becomes "OwnerId" and "Resource.Id" becomes "Id", and any other name passes through
    /// unchanged.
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
    /// Converts grid item properties to SecurityFilter objects, then overwrites each Attribute: in
    /// and notin test "Id", every other type tests "ColumnAlias", whatever the mapped Attribute
    /// was.
    /// </summary>
    public Expression<Func<T, bool>> GetExpression<T>(IEnumerable<ZaldeTec.Core.SerializationTypes.DashboardItem.DataConfigItem> filters)
    {
        IEnumerable<SecurityFilter> gridSecurityFilters = _mapper.Map<IEnumerable<SecurityFilter>>(filters.Select(x=>x.Properties));
        foreach (SecurityFilter gridSecurityFilter in gridSecurityFilters)
        {
            if (gridSecurityFilter.FilterType == FilterType.@in || gridSecurityFilter.FilterType == FilterType.notin)
            {
                gridSecurityFilter.Attribute = "Id";
            }
            else
            {
                gridSecurityFilter.Attribute = "ColumnAlias";
            }

  
        }

        return GetExpression<T>(gridSecurityFilters.ToList());
    }
    
    /// <summary>
    /// Compares at run time by the boxed value's type name: Int32 needs a List&lt;int&gt; bound
    /// pair, DateTimeOffset a List&lt;DateTimeOffset?&gt;, and anything else is cast to DateTime
    /// with a List&lt;DateTime&gt;. Both bounds are exclusive, so with bounds 1 and 10 the value 5
    /// passes while 10 fails; a null value or bound list gives false, and a null nullable bound
    /// makes the lifted comparison false.
    /// </summary>
    private static Func<object, object, bool> CreateBetween()
    {
        return (a,b) => {
     
                    if (a == null || b == null)
                    {
                        return false;
                    }

                    var typeName = a.GetType().Name;

                    switch (typeName)
                    {
                        case "Int32":
                        {
                            if (b is not List<int> filterValues)
                            {
                                throw new InvalidCastException();
                            }

                            var value = (int)a;
                            var lowerBound = filterValues[0];
                            var upperBound = filterValues[1];
                            return lowerBound < value && value < upperBound;
                        }
                        case "DateTimeOffset":
                        {
                            if (b is not List<DateTimeOffset?> filterValues)
                            {
                                throw new InvalidCastException();
                            }
                            
                            var value = (DateTimeOffset)a;
                            var lowerBound = filterValues[0];
                            var upperBound = filterValues[1];
                            return lowerBound < value && value < upperBound; 
                        }
                        default:
                        {
                            if (b is not List<DateTime> filterValues)
                            {
                                throw new InvalidCastException();
                            }
                            var value = (DateTime)a;
                            var lowerBound = filterValues[0];
                            var upperBound = filterValues[1];
                            return lowerBound < value && value < upperBound; 
                        }
                    }
        };
    }

    /// <summary>
    /// Builds b.Contains(a), where b is the List&lt;T&gt; constant made by BuildCast and T is the
    /// member's type, so the list's element type must match the member's.
    /// </summary>
    private static Expression CreateContains(Expression a, Expression b)
    {
        // Reflection closes the generic helper over the member type, which is known only at run
        // time.
        var methodInfo = typeof(ExpressionBuilder).GetMethod("BuildContains").MakeGenericMethod(a.Type);
        var obj = methodInfo.Invoke(new ExpressionBuilder(), null);

        return Expression.Call(b, (MethodInfo)obj, a);
    }

    private static Func<Expression, Expression, Expression> CreateIn()
    {
        return (a, b) =>
        {
            return CreateContains(a, b);
        };
    }

    private static Func<Expression, Expression, Expression> CreateNotIn()
    {
        return (a, b) =>
        {
            return Expression.Not(CreateContains(a, b));
        };
    }

    /// <summary>
    /// Chooses the constant to compare against by filter type: between and list filters keep every
    /// parsed value, null tests use null, and all other types use only the first value, so an empty
    /// Values list makes First throw InvalidOperationException.
    /// </summary>
    private Expression GetConditionExpression(ParameterExpression @object, SecurityFilter filter)
    {
        string filterAtributeName = GetFilterAtributeName(filter);


        // The remapped name picks the member, but the UserName check below compares the unmapped
        // Attribute.
        Expression propertyOrField = GetPropertyOrField(@object, filterAtributeName);
        object[] parameters = GetParameter(filterAtributeName, propertyOrField.Type, filter.Values);
        object parameter = null;

        if (filter.FilterType == FilterType.between)
        {
            parameter = parameters;
        }
        else if (filter.FilterType is FilterType.@in or FilterType.notin)
        {
            // A "*" entry means "any value" and replaces the list test. For ZaldeTecUser it
            // becomes "member != null"; for other types it becomes "member > 0". This changes
            // FilterType on the caller's filter object.
            if (filter.Values.Contains("*"))
            {
                if (@object.Type.Name == nameof(ZaldeTecUser))
                {
                    filter.FilterType = FilterType.@notnull;
                    parameter = "*";
                }
                else
                {
                    filter.FilterType = FilterType.gt;
                    parameter = 0;
                }
            }
            else
            {
                parameter = parameters;
            }
        }
        else if (filter.FilterType == FilterType.@notnull || filter.FilterType == FilterType.isnull || filter.FilterType == FilterType.notnullstrict)
        {
            // With a null parameter, notnull and notnullstrict compile to "member != null" and
            // isnull to "member == null". Any Values on the filter are ignored here.
            parameter = null;
        }
        else
        {
            // Any values after the first are ignored here.
            parameter = parameters.First();
        }


        // For UserName, the member and the values are lowered so matching ignores case; a null
        // single value becomes "", so eq compares with an empty string rather than null.
        if (filter.Attribute == nameof(ZaldeTecUser.UserName) && filter.FilterType is FilterType.like or FilterType.notlike or FilterType.ends or FilterType.notends or FilterType.starts or FilterType.notstarts or FilterType.@in or FilterType.notin or FilterType.eq or FilterType.neq)
        {
            MethodInfo toLowerMethod = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes);
            propertyOrField = Expression.Call(propertyOrField, toLowerMethod);

            if (parameter is object[])
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    // Edits the array in place; this reaches the comparison because parameter
                    // refers to this same array for in and notin.
                    parameters[i] = parameters[i]?.ToString()?.ToLower();
                }
            }
            else
            {
                parameter = parameter?.ToString()?.ToLower() ?? "";
            }
        }

        return GetConditionExpression(@object, filter.FilterType, propertyOrField, parameter);
    }
    
    /// <summary>
    /// Turns the parameter into an expression whose type fits the member, then hands both to the
    /// builder for the operator; a FilterType missing from conditionOperators throws
    /// KeyNotFoundException.
    /// </summary>
    private Expression GetConditionExpression(ParameterExpression @object, FilterType @operator, Expression propertyOrField, object parameter)
    {
        Expression newParameter;

        if (parameter is object[])
        {
            // Wrapping the array makes Invoke pass it as BuildCast's single argument instead of
            // spreading its elements as separate arguments.
            object[] args = { parameter };

            var methodInfo = typeof(ExpressionBuilder).GetMethod("BuildCast").MakeGenericMethod(propertyOrField.Type);
            newParameter = (Expression)methodInfo.Invoke(new ExpressionBuilder(), args);
        }
        else if (IsNullableType(propertyOrField.Type))
        {
            // Typing the constant as the nullable member type lets null or a plain value be
            // compared with the member; with an int? member, 3 becomes Constant(3, int?).
            newParameter = Expression.Constant(parameter, propertyOrField.Type);
        }
        else
        {
            // The constant takes the runtime type of the parsed value, so that type must fit the
            // member for the comparison to build.
            newParameter = Expression.Constant(parameter);
        }

        return conditionOperators[@operator].Make(propertyOrField, newParameter);
    }

    static bool IsNullableType(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>);

    /// <summary>
    /// A single filter becomes one condition; anything longer is built by GetGroupExpression from
    /// position 0, and index is used only for this length check. An empty list goes down the group
    /// path and fails with an out-of-range index.
    /// </summary>
    private Expression GetExpressionMain(ParameterExpression @object, List<SecurityFilter> filters, int index)
    {
        if (index == filters.Count() - 1)
        {
            return GetConditionExpression(@object, filters[index]);
        }
        else
        {
            return GetGroupExpression(@object, filters);
        }
    }

    public sealed class ExpressionBuilder
    {
        public ConstantExpression BuildCast<T>(object parameter)
        {
            // Each parsed value is cast to T, so a value whose runtime type is not T throws
            // InvalidCastException while the expression is built.
            return Expression.Constant(((object[])parameter).Cast<T>().ToList());
        }

        public MethodInfo BuildContains<T>()
        {
            return typeof(List<T>).GetMethod("Contains", [typeof(T)]);
        }
    }

    /// <summary>
    /// Nests right to left and joins each filter to the rest by the Join of the next filter, so the
    /// first filter's Join is never read. With A, B (Join And), C (Join Or) the result is A
    /// &amp;&amp; (B || C).
    /// </summary>
    private Expression GetGroupExpression(ParameterExpression @object, List<SecurityFilter> filter, int index = 0)
    {
        if (index == filter.Count - 1)
        {
            return GetConditionExpression(@object, filter[index]);
        }
        else
        {
            var leftExpression = GetConditionExpression(@object, filter[index]);
            var rightExpression = GetGroupExpression(@object, filter, index + 1 );

            if (filter[index + 1].Join == FilterJoinType.And)
            {
                return Expression.MakeBinary(ExpressionType.AndAlso, leftExpression, rightExpression);
            }
            else if (filter[index + 1].Join == FilterJoinType.Or)
            {
                return Expression.MakeBinary(ExpressionType.OrElse, leftExpression, rightExpression);
            }

            // Any Join other than And or Or ends the build with this exception.
            throw new NotImplementedException();
        }
    }

    private object[] GetParameter(string propertyOrFieldName, Type propertyOrFieldType, List<string> values)
    {
        return ParseConstant(propertyOrFieldType, values);
    }

    /// <summary>
    /// Walks the path one member at a time, so "UserLicense.LicenseType" becomes
    /// x.UserLicense.LicenseType.
    /// </summary>
    private Expression GetPropertyOrField(ParameterExpression @object, string propertyOrFieldName)
    {
        Expression resultExpression = @object;
        string[] memberNames = propertyOrFieldName.Split('.');

        foreach (string memberName in memberNames)
        {
            resultExpression = Expression.PropertyOrField(resultExpression, memberName);
        }

        return resultExpression;
    }

    /// <summary>
    /// Parses each value on its own and keeps the input order.
    /// </summary>
    private object[] ParseConstant(Type propertyOrFieldType, List<string> values)
    {
        return values.Select(item => ParseElementConstant(propertyOrFieldType, item)).ToArray();
    }

    private static string GetCoreTypeName(Type type)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)
            ? Nullable.GetUnderlyingType(type).Name
            : type.Name;
    }

    /// <summary>
    /// "*" gives 0 before any type check. Nullable DateTime is parsed and marked as UTC, and
    /// nullable DateTimeOffset is parsed as is; any other nullable value that reads as a bool comes
    /// back as bool. Nullable values that match none of these fall through, and since a Nullable
    /// type's name matches none of the name checks below, they come back as the original string.
    /// </summary>
    private object ParseElementConstant(Type propertyOrFieldType, string el)
    {
        if (el == "*")
        {
            return 0;
        }

        if (IsNullableType(propertyOrFieldType))
        {
            var typeName = GetCoreTypeName(propertyOrFieldType);

            if (typeName == nameof(DateTime) && DateTime.TryParse(el, out var resultDateTime))
            {
                resultDateTime = DateTime.SpecifyKind(resultDateTime, DateTimeKind.Utc);
                return resultDateTime;
            }

            if (typeName == nameof(DateTimeOffset) && DateTimeOffset.TryParse(el, out var resultDateTimeOffset))
            {
                return resultDateTimeOffset;
            }

            if (bool.TryParse(el, out bool resultBool))
            {
                return resultBool;
            }
        }

        if (propertyOrFieldType.IsEnum)
        {
            // Enum.Parse matches names case-sensitively and throws ArgumentException on an unknown
            // name.
            return Enum.Parse(propertyOrFieldType, el);
        }

        if (propertyOrFieldType.Name == nameof(DateTime))
        {
            // Reading through DateTimeOffset keeps any offset in the text, so a value with a
            // +02:00 offset comes back as a UTC DateTime two hours earlier.
            return DateTimeOffset.Parse(el).UtcDateTime;
        }

        if (propertyOrFieldType.Name == nameof(DateTimeOffset))
        {
            return Convert.ChangeType(el, propertyOrFieldType);
        }

        // Convert.ChangeType parses with the current culture and throws FormatException on text
        // that is not a number.
        if (propertyOrFieldType.Name == nameof(Int32))
        {
            return Convert.ChangeType(el, propertyOrFieldType);
        }

        if (propertyOrFieldType.Name == nameof(Boolean))
        {
            return Convert.ChangeType(el, propertyOrFieldType);
        }

        // Strings and any other type go back as the raw text.
        return el;
    }

    /// <summary>
    /// Looks up each key and falls back to the key itself when it is missing or maps to null: with
    /// {"a": "x"} and keys a, b the result is x, b.
    /// </summary>
    public static List<string> GetValuesFromDictionary(Dictionary<string, string> dictionary, IEnumerable<string> keys)
    {
        List<string> result = new List<string>();
        
        foreach (string key in keys)
        {
            dictionary.TryGetValue(key, out string value);
            result.Add(value ?? key);
        }

        return result;
    }

    /// <summary>
    /// True only for String fields, which use like-style matching.
    /// </summary>
    public static bool UseLikeOperator(DataSetFieldDataType type)
    {
        return type == DataSetFieldDataType.String;
    }

    /// <summary>
    /// True for list, ordering and range filters; eq, neq, null checks and all string-matching
    /// types give false.
    /// </summary>
    public static bool IsExactValueFilter(FilterType type)
    {
        return type is FilterType.notin or FilterType.@in or FilterType.lt or FilterType.lteq
               or FilterType.gt or FilterType.gteq or FilterType.between;
    }
    
    /// <summary>
    /// With no expressions the result is x =&gt; false. Otherwise each lambda is invoked on one
    /// shared parameter and the calls are ORed left to right, so three expressions give (e1(x) ||
    /// e2(x)) || e3(x).
    /// </summary>
    public static Expression<Func<T, bool>> CombineExpressionsOr<T>(params Expression<Func<T, bool>>[] expressions)
    {
        if (expressions.Length == 0)
            return x => false;

        var parameter = Expression.Parameter(typeof(T));
        var invocations = expressions.Select(expr => Expression.Invoke(expr, parameter)).ToArray();
        Expression combinedExpression = invocations[0];

        for (int i = 1; i < invocations.Length; i++)
        {
            combinedExpression = Expression.OrElse(combinedExpression, invocations[i]);
        }

        return Expression.Lambda<Func<T, bool>>(combinedExpression, parameter);
    }
}
