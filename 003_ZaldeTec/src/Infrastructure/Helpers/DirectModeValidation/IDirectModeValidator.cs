/*
 * Contract for direct-mode checks: whether a data source type forbids it, an operation result for
 * that type, and whether a creation restriction fits the chosen mode.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers.DirectModeValidation
{
    public interface IDirectModeValidator
    {
        bool IsDirectModeForbidden(DataSourceType dataSourceType);

        IOperationResult<int> GetExeptionOperationResult(DataSourceType dataSourceType);

        /// <summary>
        /// CreateDataSetResponse here is the method's own type parameter, so callers choose the
        /// result type.
        /// </summary>
        IOperationResult<CreateDataSetResponse> GetExeptionOperationResult<CreateDataSetResponse>(
            DataSourceType dataSourceType);

        bool IsDataSetModeCompatible(
            DatasetCreationRestriction restriction,
            bool isDirect);
    }
}
