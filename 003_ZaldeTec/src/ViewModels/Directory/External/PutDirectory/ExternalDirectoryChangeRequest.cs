/*
 * Holds an init-only name and description for a directory change and maps them onto a new
 * DirectoryViewModel.
 */
namespace ZaldeTec.ViewModels.Directory.External.PutDirectory;

public sealed record ExternalDirectoryChangeRequest
{
    /// <summary>
    /// Stays null despite the non-nullable type if an object initializer omits it; the same holds
    /// for Description.
    /// </summary>
    public string Name
    {
        get;
        init;
    } = null!;

    public string Description
    {
        get;
        init;
    } = null!;
}

internal static class ExternalDirectoryChangeRequestMapper
{
    internal static DirectoryViewModel ToDirectoryViewModel(this ExternalDirectoryChangeRequest request)
    {
        return new()
        {
            Name = request.Name,
            Description = request.Description,
        };
    }
}
