/*
 * Row-level security can target either a user or a group.
 */
namespace ZaldeTec.ViewModels.Application
{
    public enum RlsEntityType
    {
        user,
        group
    }
}
