/*
 * Binds a concrete entity type T to the non-generic ResourceQueryBuilder, so code holding only the
 * base type can still run the typed name query. The filter context and filter factory are handed
 * straight to the base.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;

namespace ZaldeTec.Infrastructure.Helpers;

internal class ResourceQueryBuilderProxy<T>(
    FilterContext filterContext,
    ResourceQueryFilterFactory resourceQueryFilterFactory)
    : ResourceQueryBuilder(filterContext, resourceQueryFilterFactory) where T : class, new()
{
    /// <summary>
    /// Forwards to the generic base overload with T, so the query targets this proxy's entity type.
    /// </summary>
    public override Task<List<string>> RunQueryNames(ZaldeTecDatabaseContext dbContext,
        List<SecurityFilter> filters, string propertyName)
    {
        return RunQueryNames<T>(dbContext, filters, propertyName);
    }
}
