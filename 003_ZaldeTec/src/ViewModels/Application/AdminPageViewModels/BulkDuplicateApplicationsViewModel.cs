using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Application.AdminPageViewModels;

/// <summary>
/// Bulk Duplicate Applications View Model
/// </summary>
public sealed class BulkDuplicateApplicationsViewModel
{
    /// <summary>
    /// Selected Applications Ids
    /// </summary>
    [JsonPropertyName("applicationIds")]
    public List<Guid> ApplicationIds { get; set; } = null!;

    /// <summary>
    /// New Application userIds
    /// </summary>
    [JsonPropertyName("userIds")]
    public List<string> UserIds { get; set; } = null!;
}

/// <summary>
/// Bulk Duplicate Applications Validator
/// </summary>
public sealed class BulkDuplicateApplicationsViewModelValidator
    : AbstractValidator<BulkDuplicateApplicationsViewModel>
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public BulkDuplicateApplicationsViewModelValidator()
    {
        // A property stays null when the JSON omits it. Only null is rejected, so empty lists
        // still pass.
        RuleFor(x => x.ApplicationIds).NotNull();
        RuleFor(x => x.UserIds).NotNull();
    }
}
