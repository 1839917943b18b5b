/*
 * Lets callers query an EF Core entity set whose type is known only at run time, by invoking the
 * generic parameterless Set method through reflection.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Helpers;

public static class DBContextExtension
{
   public static IQueryable Set(this DbContext context, Type T)
    {
        // Single requires exactly one generic, parameterless Set overload on DbContext.
        return typeof(DbContext).GetMethods()
            .Single(p => p.Name == "Set" && p.ContainsGenericParameters && !p.GetParameters().Any())
            .MakeGenericMethod(T)
            .Invoke(context, null) as IQueryable;
    }
}
