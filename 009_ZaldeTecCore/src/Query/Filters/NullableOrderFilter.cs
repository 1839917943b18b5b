/*
 * Turns optional bounds into LINQ expression predicates over a nullable comparable value, such as
 * a nullable number or date. GetFilters yields one predicate for each bound that is set, and then
 * whatever the base filter yields. Every predicate checks HasValue first, so a null value never
 * matches. The five bounds are stored in private fields behind init-only properties, and ToString,
 * PrintMembers, GetHashCode and Equals all read these same fields so that printing and value
 * equality cover every bound.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query.Filters
{
    /// <summary>
    /// Filter for nullable order properties.
    /// </summary>
    public sealed record NullableOrderFilter<TProp> : PropertyFilter<TProp?> where TProp : struct, IComparable<TProp>
    {
        /// <summary>
        /// Backing fields for the init-only properties below. Equals and GetHashCode read these
        /// fields directly. Each property's JsonIgnore attribute leaves an Option out of JSON
        /// output when it equals its type's default.
        /// </summary>
        private readonly Option<TProp> lessThen;
        private readonly Option<TProp> lessThenOrEqual;
        private readonly Option<TProp> greaterThen;
        private readonly Option<TProp> greaterThenOrEqual;
        private readonly Option<Between<TProp>> between;

        /// <summary>
        /// Less then value.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<TProp> LessThen { get => lessThen; init => lessThen = value; }

        /// <summary>
        /// Less then or equal value.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<TProp> LessThenOrEqual { get => lessThenOrEqual; init => lessThenOrEqual = value; }

        /// <summary>
        /// Greater then value.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<TProp> GreaterThen { get => greaterThen; init => greaterThen = value; }

        /// <summary>
        /// Greater then or equal value.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<TProp> GreaterThenOrEqual { get => greaterThenOrEqual; init => greaterThenOrEqual = value; }

        /// <summary>
        /// Value range.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public Option<Between<TProp>> Between { get => between; init => between = value; }

        /// <inheritdoc/>
        public override IEnumerable<Expression<Func<TProp?, bool>>> GetFilters()
        {
            // The method is an iterator, so the trees are built again on each enumeration.
            // Predicates come out in a fixed order: LessThen, LessThenOrEqual, GreaterThen,
            // GreaterThenOrEqual, Between, then the base filters. When several bounds are set,
            // each one is still a separate predicate.
            if (LessThen.TryGetValue(out var lt))
            {
                // Each block builds its own parameter, so every yielded lambda stands alone and
                // shares no nodes with the others.
                var x = Expression.Parameter(typeof(TProp?), "x");
                // HasValue is the test of the conditional below, so Value is only read when the
                // value is present. When HasValue is false, the branch is the constant false.
                var hasValue = Expression.Property(x, nameof(Nullable<TProp>.HasValue));
                var value = Expression.Property(x, nameof(Nullable<TProp>.Value));
                // Builds x.HasValue ? x.Value.CompareTo(lt) < 0 : false. For example, with lt = 5,
                // x = 3 gives a negative CompareTo and so true, x = 5 gives 0 and so false, and
                // null gives false. The bound is read as a property of a constant anonymous object
                // rather than embedded as a bare constant.
                yield return Expression.Lambda<Func<TProp?, bool>>(
                    Expression.Condition(
                        hasValue,
                        Expression.LessThan(
                            Expression.Call(
                                value,
                                typeof(IComparable<TProp>).GetMethod(nameof(IComparable<TProp>.CompareTo), [typeof(TProp)])!,
                                Expression.Property(Expression.Constant(new { lt }), nameof(lt))
                            ),
                            Expression.Constant(0, typeof(int))),
                        Expression.Constant(false)
                    ),
                    x);
            }
            // Same shape as above, but it tests CompareTo(lteq) <= 0. With lteq = 5, x = 5
            // matches, while x = 6 and null do not.
            if (LessThenOrEqual.TryGetValue(out var lteq))
            {
                var x = Expression.Parameter(typeof(TProp?), "x");
                var hasValue = Expression.Property(x, nameof(Nullable<TProp>.HasValue));
                var value = Expression.Property(x, nameof(Nullable<TProp>.Value));
                yield return Expression.Lambda<Func<TProp?, bool>>(
                    Expression.Condition(
                        hasValue,
                        Expression.LessThanOrEqual(
                            Expression.Call(
                                value,
                                typeof(IComparable<TProp>).GetMethod(nameof(IComparable<TProp>.CompareTo), [typeof(TProp)])!,
                                Expression.Property(Expression.Constant(new { lteq }), nameof(lteq))
                            ),
                            Expression.Constant(0, typeof(int))),
                        Expression.Constant(false)
                    ),
                    x);
            }
            // Tests CompareTo(gt) > 0, which is a strict lower bound. With gt = 5, x = 6 matches,
            // while x = 5 and null do not.
            if (GreaterThen.TryGetValue(out var gt))
            {
                var x = Expression.Parameter(typeof(TProp?), "x");
                var hasValue = Expression.Property(x, nameof(Nullable<TProp>.HasValue));
                var value = Expression.Property(x, nameof(Nullable<TProp>.Value));
                yield return Expression.Lambda<Func<TProp?, bool>>(
                    Expression.Condition(
                        hasValue,
                        Expression.GreaterThan(
                            Expression.Call(
                                value,
                                typeof(IComparable<TProp>).GetMethod(nameof(IComparable<TProp>.CompareTo), [typeof(TProp)])!,
                                Expression.Property(Expression.Constant(new { gt }), nameof(gt))
                            ),
                            Expression.Constant(0, typeof(int))),
                        Expression.Constant(false)
                    ),
                    x);
            }
            // Tests CompareTo(gteq) >= 0. With gteq = 5, both 5 and 6 match, while 4 and null do
            // not.
            if (GreaterThenOrEqual.TryGetValue(out var gteq))
            {
                var x = Expression.Parameter(typeof(TProp?), "x");
                var hasValue = Expression.Property(x, nameof(Nullable<TProp>.HasValue));
                var value = Expression.Property(x, nameof(Nullable<TProp>.Value));
                yield return Expression.Lambda<Func<TProp?, bool>>(
                    Expression.Condition(
                        hasValue,
                        Expression.GreaterThanOrEqual(
                            Expression.Call(
                                value,
                                typeof(IComparable<TProp>).GetMethod(nameof(IComparable<TProp>.CompareTo), [typeof(TProp)])!,
                                Expression.Property(Expression.Constant(new { gteq }), nameof(gteq))
                            ),
                            Expression.Constant(0, typeof(int))),
                        Expression.Constant(false)
                    ),
                    x);
            }
            // A single predicate with both ends inclusive: value <= To and value >= From, joined
            // by AndAlso. With From = 2 and To = 4, x = 2 and x = 4 match, while x = 5 does not.
            // If From is greater than To, no value passes both tests.
            if (Between.TryGetValue(out var bw))
            {
                var x = Expression.Parameter(typeof(TProp?), "x");
                var hasValue = Expression.Property(x, nameof(Nullable<TProp>.HasValue));
                var value = Expression.Property(x, nameof(Nullable<TProp>.Value));
                // The upper test against To comes first in the AndAlso, so the From comparison
                // runs only when that test passes.
                yield return Expression.Lambda<Func<TProp?, bool>>(
                    Expression.Condition(
                        hasValue,
                        Expression.AndAlso(
                            Expression.LessThanOrEqual(
                                Expression.Call(
                                value,
                                typeof(IComparable<TProp>).GetMethod(nameof(IComparable<TProp>.CompareTo), [typeof(TProp)])!,
                                    Expression.Property(Expression.Property(Expression.Constant(new { bw }), nameof(bw)), nameof(bw.To))
                                ),
                                Expression.Constant(0, typeof(int))),
                            Expression.GreaterThanOrEqual(
                                Expression.Call(
                                    value,
                                    typeof(IComparable<TProp>).GetMethod(nameof(IComparable<TProp>.CompareTo), [typeof(TProp)])!,
                                    Expression.Property(Expression.Property(Expression.Constant(new { bw }), nameof(bw)), nameof(bw.From))
                                ),
                                Expression.Constant(0, typeof(int)))),
                        Expression.Constant(false)
                    ),
                    x);
            }
            // The base class's filters are yielded after this class's own, so they extend the
            // sequence rather than replacing it.
            foreach (var filter in base.GetFilters())
                yield return filter;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Builds the text "NullableOrderFilter { members }" in the same layout the base record
            // printing uses.
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("NullableOrderFilter");
            stringBuilder.Append(" { ");
            // Here PrintMembers always returns true, so a space always separates the members from
            // the closing brace.
            if (PrintMembers(stringBuilder))
                stringBuilder.Append(' ');
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        /// <inheritdoc/>
        protected override bool PrintMembers(StringBuilder builder)
        {
            // The base class's return value says whether it wrote anything. The comma is added
            // only then, so an empty base part leaves no leading separator.
            if (base.PrintMembers(builder))
            builder.Append(", ");
            // Every bound is printed, including unset ones, using the Option's own ToString.
            builder.Append("LessThen = ");
            builder.Append(LessThen.ToString());
            builder.Append(", LessThenOrEqual = ");
            builder.Append(LessThenOrEqual.ToString());
            builder.Append(", GreaterThen = ");
            builder.Append(GreaterThen.ToString());
            builder.Append(", GreaterThenOrEqual = ");
            builder.Append(GreaterThenOrEqual.ToString());
            builder.Append(", Between = ");
            builder.Append(Between.ToString());
            // Returns true because members were always written, which tells ToString and any
            // derived printer to add a separator.
            return true;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
            => ((((base.GetHashCode() * -1521134295
                + EqualityComparer<Option<TProp>>.Default.GetHashCode(lessThen)) * -1521134295
                + EqualityComparer<Option<TProp>>.Default.GetHashCode(lessThenOrEqual)) * -1521134295
                + EqualityComparer<Option<TProp>>.Default.GetHashCode(greaterThen)) * -1521134295
                + EqualityComparer<Option<TProp>>.Default.GetHashCode(greaterThenOrEqual)) * -1521134295
                + EqualityComparer<Option<Between<TProp>>>.Default.GetHashCode(between);

        /// <inheritdoc/>
        public bool Equals(NullableOrderFilter<TProp>? other)
            => ReferenceEquals(this, other)
            || base.Equals(other)
            && EqualityComparer<Option<TProp>>.Default.Equals(lessThen, other.lessThen)
            && EqualityComparer<Option<TProp>>.Default.Equals(lessThenOrEqual, other.lessThenOrEqual)
            && EqualityComparer<Option<TProp>>.Default.Equals(greaterThen, other.greaterThen)
            && EqualityComparer<Option<TProp>>.Default.Equals(greaterThenOrEqual, other.greaterThenOrEqual)
            && EqualityComparer<Option<Between<TProp>>>.Default.Equals(between, other.between);
    }
}
