/*
 * Carries what a client sends to change an application: directory, name, description, user and a
 * Base64-encoded icon.
 */
namespace ZaldeTec.ViewModels.Application.External.PutApplication;

public sealed record ExternalApplicationChangeRequest
{
    public int DirectoryId { get; init; }
    public string Name { get; init; }
    public string Description { get; init; }
    public string UserId { get; init; }
    public string Icon { get; init; }
}
