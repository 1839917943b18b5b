/*
 * Nine parameterless import steps, each returning a T step result: users, groups, login, auth
 * claim, external hierarchy, external name, personal directory, references connector and
 * activation.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Services.ImportUsersService
{
    public interface IImportUsersStrategy<T> where T : IResultStepUsersStrategy
    {
        Task<T> DoImportEvvivioUserAsync();
        Task<T> DoImportGroupsUserAsync();
        Task<T> DoImportLoginAsync();
        Task<T> DoImportAuthClaimAsync();
        Task<T> DoImportExternalHierarchyAsync();
        Task<T> DoImportExternalNameAsync();
        Task<T> DoImportUserPersonalDirectoryAsync();
        Task<T> DoImportReferencesConnectorAsync();
        Task<T> DoImportActivateUserAsync();
    }
}
