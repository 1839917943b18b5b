using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.Implementation.Applications;

namespace ZaldeTec.Repositories.Interfaces.Applications;

/// <summary>
/// Data access for application data set.
/// </summary>
public interface IApplicationDataSetRepository :
    IWhereFilterRepository<ApplicationDataSetRepositoryFilter, int, OperationResult<List<ApplicationDataSetRepositoryModel>>>,
    IDeleteRepositoryById<OperationResult>
{
}
