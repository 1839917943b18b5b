/*
 * Carries only the target application's Guid for an assignment request.
 */
namespace ZaldeTec.ViewModels.Visualization;

public sealed class AssignToApplicationRequest
{
    public Guid ApplicationId { get; set; }
}
