/*
 * Dashboard item fields are handled through IFieldRepositoryModel for single and batch updates,
 * create and filtered reads, each wrapped in an operation result. The contract can also repoint
 * fields from one data set field id to another, either everywhere or within one application.
 * Dimensions and measures are deleted by separate methods.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Repositories.Interfaces.Dashboard;

public interface IDashboardItemFieldRepository :
    IUpdateRepository<IFieldRepositoryModel, int, OperationResult<IFieldRepositoryModel>>,
    IUpdateRangeRepository<IFieldRepositoryModel, int, OperationResult<IEnumerable<IFieldRepositoryModel>>>,
    ICreateRepository<IFieldRepositoryModel, int, OperationResult<IFieldRepositoryModel>>,
    IWhereFilterRepository<DashboardItemFieldRepositoryFilter, int, OperationResult<List<IFieldRepositoryModel>>>
{
    /// <summary>
    /// Moves fields from oldDataSetFieldId to newDataSetFieldId. The next overload limits this to
    /// one application.
    /// </summary>
    Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, CancellationToken cToken = default);

    Task<OperationResult> UpdateDataSetFieldIdAsync(int oldDataSetFieldId, int newDataSetFieldId, int applicationId, CancellationToken cToken = default);

    /// <summary>
    /// Both delete methods take an id and return a plain Task with no result value.
    /// </summary>
    Task DeleteDimensionAsync(int id, CancellationToken cToken = default);
    
    Task DeleteMeasureAsync(int id, CancellationToken cToken = default);
}
