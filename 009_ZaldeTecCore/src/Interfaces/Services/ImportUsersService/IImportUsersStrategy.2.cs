/*
 * User import split into nine separate async steps, covering users, groups, logins, auth claims,
 * external hierarchy and names, personal directories, references and activation. Each returns a T
 * that reports its Step and whether it IsComplete.
 */
namespace ZaldeTec.Core.Interfaces.Services.ImportUsersService;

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
