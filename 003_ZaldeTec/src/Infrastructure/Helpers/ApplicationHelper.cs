using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.AppModels;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class ApplicationHelper
    {
        /// <summary>
        /// Apps on the new query builder start Ready; all others start NotReady.
        /// </summary>
        public static ModelState GetDefaultModelState(bool appUsedNewQueryBuilder)
        {
            return appUsedNewQueryBuilder ? ModelState.Ready : ModelState.NotReady;
        }
    }
}
