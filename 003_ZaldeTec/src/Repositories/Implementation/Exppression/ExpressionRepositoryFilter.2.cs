/*
 * Holds query criteria for expressions. Title and ExpressionId are bound to entity properties and
 * turned into predicates. ApplicationId is not bound here; the repository reads it to choose the
 * source query instead.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigs;
using Expression = ZaldeTec.Database.Entities.DataConfigs.Expression;

namespace ZaldeTec.Repositories.Implementation.Exppression
{
    public sealed record ExpressionRepositoryFilter : IQueryFilter<Expression>
    {
        
        public PropertyFilter<int> ExpressionId { get; set; }
        public StringFilter Title { get; set; }
        public int? ApplicationId { get; set; }



        public IEnumerable<Expression<Func<Expression, bool>>> GetFilters()
        {
            return ((IQueryFilter<Expression>)this).Bind(bindings =>
            {
                bindings.Add(Title, x => x.Title);
                bindings.Add(ExpressionId, x => x.Id);
            });
        }
    }
}
