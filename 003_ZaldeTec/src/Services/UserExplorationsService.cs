/*
 * Saves one exploration record per dashboard item and current user. It checks that the dashboard
 * item exists, sets the current user as owner, then looks up the record for that item and owner
 * pair and either creates or updates it. A NotFound from the item lookup becomes a NotFound
 * result, and any other non-success status becomes an Error result.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services;
public sealed class UserExplorationsService(IDashboardItemRepository dashboardItemRepository,
                                     IUserExplorationsRepository userExplorationsRepository,
                                     IUsersService usersService) : IUserExplorationsService {
    private readonly IDashboardItemRepository _dashboardItemRepository = dashboardItemRepository;
    private readonly IUserExplorationsRepository _userExplorationsRepository = userExplorationsRepository;
    private readonly IUsersService _usersService = usersService;

    public async Task<OperationResult<UserExplorationsRepositoryModel>> CreateOrUpdateAsync(UserExplorationsRepositoryModel exploration, CancellationToken cToken = default) {
        ArgumentNullException.ThrowIfNull(exploration);
        var dashboardItemFromDatabase = await _dashboardItemRepository.GetByIdAsync(exploration.DashboardItemId, cToken);
        if(dashboardItemFromDatabase.Status == StatusOperation.NotFound) {
            return OperationResult.NotFound<UserExplorationsRepositoryModel>();
        } else if(dashboardItemFromDatabase.Status != StatusOperation.Success) {
            return OperationResult.Error<UserExplorationsRepositoryModel>(dashboardItemFromDatabase.Exception!);
        }
        // Whatever OwnerId the caller set is overwritten on the passed object. This must happen
        // before the lookup, because the filter below matches on OwnerId.
        exploration.OwnerId = await _usersService.GetCurrentUserIdAsync(cToken);
        // SingleOrDefault throws if more than one record matches, so the code relies on there
        // being at most one exploration per item and owner.
        var explorationFromDb = (await _userExplorationsRepository.GetAllWhereAsync(new UserExplorationsRepositoryFilter {
            DashboardItemId = new Core.Query.Filters.PropertyFilter<int> {
                Equal = exploration.DashboardItemId,
            },
            OwnerId = new Core.Query.Filters.PropertyFilter<string> {
                Equal = exploration.OwnerId,
            }
        }, cToken)).SingleOrDefault();
        UserExplorationsRepositoryModel result;
        if (explorationFromDb == null) {
            result = await _userExplorationsRepository.CreateAsync(exploration, cToken);
        } else {
            // The row to update is chosen by the stored record's Id, not by any Id set on the
            // incoming exploration.
            result = await _userExplorationsRepository.UpdateAsync(explorationFromDb.Id, exploration, cToken);
        }
        return OperationResult.Success(result);
    }
}
