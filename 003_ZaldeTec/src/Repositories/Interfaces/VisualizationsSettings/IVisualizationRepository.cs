/*
 * Declares the storage contract for visualizations through shared generic repository interfaces:
 * filtered listing, create, update, delete by id and lookup by id, plus one paged query of its
 * own.
 */
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Interfaces.VisualizationsSettings
{
    /// <summary>
    /// The update and get-by-id results are nullable model types, while delete by id returns
    /// nothing, so callers of those two must handle null.
    /// </summary>
    public interface IVisualizationRepository : IWhereFilterRepositoryCollection<VisualizationRepositoryFilter,
            int,
            List<VisualizationRepositoryModel>>,
        ICreateRepositoryModel<VisualizationRepositoryModel,
            int,
            VisualizationRepositoryModel>,
        IUpdateRepositoryModel<VisualizationRepositoryModel, 
            int, VisualizationRepositoryModel?>,
        IDeleteRepositoryByIdWithoutOutput<int>,
        IGetByIdRepositoryModel<int, VisualizationRepositoryModel?>
    {
        /// <summary>
        /// Unlike the other members, paging returns Visualization entities rather than repository
        /// models, wrapped in a PagedList.
        /// </summary>
        Task<PagedList<Visualization>> GetPagedAsync(VisualizationPagedFilter filter, CancellationToken cToken = default);

        
    }
}
