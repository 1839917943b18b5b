/*
 * Gets an entity set for a type known only at runtime through reflection, and creates the timeout
 * and auto-detect-changes helpers from a context and a new value.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Infrastructure.Helpers;
using System.Linq.Expressions;
using System.Reflection;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DbContextExtension
{
    public static IQueryable Set(this DbContext context, Type T)
    {
        // Picks the generic, parameterless Set overload; Single throws if the filter matches none
        // or more than one.
        var method = typeof(DbContext)
            .GetMethods()
            .Single(p => p.Name == "Set"
                         && p.ContainsGenericParameters
                         && !p.GetParameters().Any());

        return method.MakeGenericMethod(T)
            .Invoke(context, null) as IQueryable;
    }

    public static CommandTimeoutContext GetCommandTimeoutContext(this DbContext dbContext, int newTimeout)
    {
        return new CommandTimeoutContext(dbContext, newTimeout);
    }

    public static AutoDetectChangesContext GetAutoDetectChangesContext(this DbContext dbContext, bool newValue)
    {
        return new AutoDetectChangesContext(dbContext, newValue);
    }
}
