/*
 * Carries the application, target directory and override flag for a publish request.
 */
namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationPublishViewModel
{
    public Guid ApplicationId { get; set; }

    public int DirectoryId { get; set; }

    public bool Override { get; set; }
}
