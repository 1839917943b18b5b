using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// An application with the resources connected with it, for the admin page.
/// </summary>
public sealed class AdminApplicationRelatedViewModel : RelatedEntities
{
    /// <summary>
    /// Public (external) id of the application.
    /// </summary>
    public Guid Id { get; init; }

    public string Name { get; init; }

    public string? Description { get; init; }

    public int DirectoryId { get; init; }

    public string OwnerId { get; init; }

    public string? OwnerName { get; init; }

    public DateTime? DateCreated { get; init; }

    public DateTime? DateModified { get; init; }

    public DateTime? DatePublished { get; init; }
}
