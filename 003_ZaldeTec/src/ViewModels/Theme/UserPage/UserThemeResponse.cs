/*
 * Immutable theme row returned to users, with init-only properties; ThemeFilter filters it on Name
 * and Description, and ThemeOrdering sorts it by Id, Name, Description and IsDefault.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Theme.UserPage;

public sealed record UserThemeResponse
{
    public int Id { get; init; }
    public DateTime DateCreated { get; init; }
    public DateTime? DateModified { get; init; }
    public string OwnerName { get; init; }
    public string? ModifiedBy { get; init; }
    public string Name { get; init; }
    public string? Description { get; init; }
    public bool IsOwner { get; init; }
    public bool IsDefault { get; init; }

    public bool IsSystem { get; init; }
}
