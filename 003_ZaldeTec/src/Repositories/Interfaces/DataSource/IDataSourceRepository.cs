using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.Interfaces.DataSource
{
    /// <summary>
    /// A null result does not prove the data source exists, so check existence separately before
    /// editing or deleting it.
    /// </summary>
    public interface IDataSourceRepository
    {
        /// <summary>
        /// This method returns the restriction for updating or delete datasource - null if there is not (you can change the data source) or existing limitation
        /// </summary>
        /// <param name="id">Datasource ID</param>
        /// <returns>Null if there is not restriction, otherwise type of restriction, if exists and DataSource doesnt exists - null</returns>

		Task<DatasetCreationRestriction?> GetRestrictionByIdAsync(int id, CancellationToken cToken = default);

    }
}
