/*
 * Picks the starting model state: Finished when the application uses the new query builder,
 * otherwise Draft.
 */
using ZaldeTec.Core.Enums.AppModels;

namespace ZaldeTec.Infrastructure.Helpers;

public static class ApplicationHelper
{
    public static ModelState GetDefaultModelState(bool appUsedNewQueryBuilder)
    {
        return appUsedNewQueryBuilder ? ModelState.Finished : ModelState.Draft;
    }
}
