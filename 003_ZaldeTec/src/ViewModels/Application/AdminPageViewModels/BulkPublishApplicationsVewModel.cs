using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// Bulk Publish Applications View Model
/// </summary>
public sealed class BulkPublishApplicationsViewModel
{
    /// <summary>
    /// Applications Ids
    /// </summary>
    [JsonPropertyName("applicationIds")]
    public List<Guid> ApplicationIds { get; set; } = null!;

    /// <summary>
    /// Destination Directories Ids
    /// </summary>
    [JsonPropertyName("directoryIds")]
    public List<int> DirectoryIds { get; set; } = null!;

    /// <summary>
    /// Parameter to define whether the existing dataset can be overridden by a new one
    /// </summary>
    [JsonPropertyName("override")]
    public bool Override { get; set; }
}

/// <summary>
/// Publish Applications Validator
/// </summary>
public sealed class PublishApplicationsViewModelValidator : AbstractValidator<BulkPublishApplicationsViewModel>
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public PublishApplicationsViewModelValidator()
    {
        // Only null lists fail, so empty lists pass. Override is not checked, and a missing
        // "override" field leaves it false.
        RuleFor(x => x.ApplicationIds).NotNull();
        RuleFor(x => x.DirectoryIds).NotNull();
    }
}
