/*
 * Context helpers: a non-generic way to get an entity query by runtime type, plus factories that
 * pair a context with a command timeout or a change-detection setting.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Reflection;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DbContextExtension
{
    /// <summary>
    /// Single needs exactly one public, generic, parameterless Set overload on DbContext and throws
    /// otherwise. The result is null if the invoked set is not an IQueryable.
    /// </summary>
    public static IQueryable Set(this DbContext context, Type T)
        => typeof(DbContext).GetMethods()
            .Single(p => p.Name.Equals(nameof(DbContext.Set)) && p.ContainsGenericParameters && !p.GetParameters().Any()) // get DbContext.Set() generic overload
            .MakeGenericMethod(T) // make DbContext.Set<T>()
            .Invoke(context, null) as IQueryable;

    public static CommandTimeoutContext GetCommandTimeoutContext(this DbContext dbContext, int newTimeout)
    {
        return new CommandTimeoutContext(dbContext, newTimeout);
    }

    public static AutoDetectChangesContext GetAutoDetectChangesContext(this DbContext dbContext, bool newValue)
    {
        return new AutoDetectChangesContext(dbContext, newValue);
    }
}
