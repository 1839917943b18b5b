/*
 * Adds the needed includes to a query over any class type and returns the extended query.
 */
using System.Linq;

namespace ZaldeTec.Services.Access.Checkers.Base;

public interface IIncludeService
{
    public IQueryable<T> AddNecessaryIncludes<T>(IQueryable<T> query)
        where T : class;
}
