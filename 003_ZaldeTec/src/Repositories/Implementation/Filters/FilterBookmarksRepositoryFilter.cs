/*
 * Turns optional criteria into a list of predicate expressions on FilterBookmark for the query
 * layer. Scalar criteria are passed to the shared Bind helper. DataSetFieldIds is expanded here
 * into predicates over the bookmark's link rows, each of which reaches through to the linked
 * filter's DataSetFieldId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Repositories.Implementation.Filters
{
    public sealed class FilterBookmarksRepositoryFilter : IQueryFilter<FilterBookmark>
    {
        public PropertyFilter<int> FilterBookmarkId { get; set; }

        public PropertyFilter<int> ApplicationId { get; set; }

        public StringFilter Name { get; set; }

        public PropertyFilter<bool> IsAnalyticalNote { get; set; }

        public CollectionFilter<int> DataSetFieldIds { get; set; }

        public PropertyFilter<int> DataSetFieldId { get; set; }

        public IEnumerable<Expression<Func<FilterBookmark, bool>>> GetFilters()
        {
            List<Expression<Func<FilterBookmark, bool>>> filters = new List<Expression<Func<FilterBookmark, bool>>>();

            filters.AddRange(this.Bind(bindings =>
            {
                bindings.Add(FilterBookmarkId, x => x.Id);
                bindings.Add(ApplicationId, x => x.ApplicationId);
                bindings.Add(Name, x => x.Name);
                bindings.Add(IsAnalyticalNote, x => x.IsAnalyticalNote);
            }));

            // When the collection criterion is null, no field-id predicate is added. Each option
            // that is set adds its own predicate.
            if (DataSetFieldIds != null)
            {
                if (DataSetFieldIds.Contains.TryGetValue(out var value))
                {
                    // Keeps a bookmark when at least one of its linked filters uses exactly this
                    // field id.
                    filters.Add(x => x.Filters.Exists(w => w.Filter.DataSetFieldId == value));
                }

                if (DataSetFieldIds.ContainsAny.TryGetValue(out var values))
                {
                    // Keeps a bookmark linked to any of the listed fields. For example, [3, 5]
                    // matches a bookmark whose only linked filter uses field 5.
                    filters.Add(x => x.Filters.Exists(fr => values.Contains(fr.Filter.DataSetFieldId)));
                }

                if (DataSetFieldIds.ContainsAll.TryGetValue(out var allValues))
                {
                    // Every listed id must appear among the links. For example, [3, 5] rejects a
                    // bookmark linked only to field 3. An empty list makes the condition true for
                    // every bookmark.
                    filters.Add(x =>
                        allValues.All(val => x.Filters.Exists(fr => fr.Filter.DataSetFieldId == val)));
                }
            }

            return filters;
        }
    }
}
