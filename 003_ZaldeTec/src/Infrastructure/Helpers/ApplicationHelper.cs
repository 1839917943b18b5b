using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.AppModels;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class ApplicationHelper
    {
        /// <summary>
        /// Apps on the new query builder start Connected; all others start at DataSettings.
        /// </summary>
        public static ModelState GetDefaultModelState(bool appUsedNewQueryBuilder)
        {
            return appUsedNewQueryBuilder ? ModelState.Connected : ModelState.DataSettings;
        }
    }
}
