using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces
{
    /// <summary>
    /// Tests whether selected fields can be joined through model relationships. The result is
    /// evaluated for the current user, so the same fields may give different answers for different
    /// users. The data-config check takes no cancellation token, while the other two methods accept
    /// one that defaults to none. GetDataSetConnectivityForUserAsync takes field ids but keys its
    /// result by data set id, so callers should not expect one entry per field id.
    /// </summary>
    public interface IModelRelationshipsConnectivityService
    {
        /// <summary>
        /// Checks if the fields in the data configuration are connected for the current user.
        /// </summary>
        /// <param name="dataConfigs">The setup element that contains the dimensions and metrics.</param>
        /// <param name="dataConfigAdditional">IDs of the filters or comparison filters.</param>
        /// <param name="applicationId">The application/dataset id.</param>
        /// <param name="includeFilters">Whether to include filter fields by default</param>
        /// <returns>True if the fields are connected, otherwise false.</returns>
        Task<bool> CheckDataConfigFieldsConnectivityForUserAsync(
            Dictionary<string, ZaldeTec.Database.Models.DashboardItem.DataConfig> dataConfigs,
            ZaldeTec.Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional,
            int applicationId,
            bool includeFilters = true
        );

        /// <summary>
        /// Retrieves the connectivity status for a user based on the provided data set IDs.
        /// Returns a dictionary with data set IDs as keys and their connectivity status as boolean values.
        /// Only checks if the data sets can be connected, without analyzing arrows or selecting specific relationships.
        /// </summary>
        /// <param name="fieldIds">The field ids to check connectivity.</param>
        /// <param name="startNodeFieldId">The starting node field ID for traversal.</param>
        /// <returns>A dictionary with data set IDs as keys and their connectivity status.</returns>
        Task<IDictionary<int, bool>> GetDataSetConnectivityForUserAsync(IList<int> fieldIds, int startNodeFieldId, CancellationToken cToken = default);

        /// <summary>
        /// Asynchronously determines whether a single combination of fields can be connected.
        /// </summary>
        /// <param name="fieldIds">A collection of field IDs representing the field combination to validate.</param>
        /// <returns>
        /// A task that resolves to <c>true</c> if the specified field combination can be connected; otherwise, <c>false</c>.
        /// </returns>
        Task<bool> CheckFieldsConnectivityForUserAsync(List<int> fieldIds, CancellationToken cToken = default);
    }
}
