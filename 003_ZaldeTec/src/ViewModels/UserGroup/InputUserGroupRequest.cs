namespace ZaldeTec.ViewModels.UserGroup;

/// <summary>
/// Request to create or change a local user group.
/// </summary>
public sealed class InputUserGroupRequest
{
    public string Name { get; set; }

    public string? Description { get; set; }
}
