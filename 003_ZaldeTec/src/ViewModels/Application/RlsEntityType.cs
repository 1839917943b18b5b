/*
 * Two entity kinds, with user as the default zero value.
 */
namespace ZaldeTec.ViewModels.Application;

public enum RlsEntityType
{
    user,
    group
}
