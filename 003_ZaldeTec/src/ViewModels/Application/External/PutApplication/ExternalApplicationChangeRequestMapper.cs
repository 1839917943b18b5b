/*
 * Converts a change request into an ApplicationViewModel by copying its five fields one to one,
 * with no checks or transformation.
 */
namespace ZaldeTec.ViewModels.Application.External.PutApplication;

internal static class ExternalApplicationChangeRequestMapper
{
    internal static ApplicationViewModel ToApplicationViewModel(this ExternalApplicationChangeRequest request)
    {
        return new ApplicationViewModel
        {
            DirectoryId = request.DirectoryId,
            Name = request.Name,
            Description = request.Description,
            UserId = request.UserId,
            Icon = request.Icon
        };
    }
}
