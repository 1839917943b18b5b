/*
 * Admin request to duplicate an application chosen by id, which converts implicitly into the
 * general duplication model, plus a FluentValidation validator that requires that id.
 */
using FluentValidation;
using System.Text.Json.Serialization;
using System;

namespace ZaldeTec.ViewModels.Application;

public sealed class AdminDuplicatingApplicationViewModel : DuplicatingApplicationViewModelAbstract
{
    [JsonPropertyName("applicationId")]
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// Maps ApplicationId onto Id and passes the inherited UserId and DuplicateDataSets across, so
    /// an admin request can be used wherever the general model is expected.
    /// </summary>
    public static implicit operator DuplicatingApplicationViewModel(AdminDuplicatingApplicationViewModel model)
    {
        return new DuplicatingApplicationViewModel
        {
            Id = model.ApplicationId,
            UserId = model.UserId,
            DuplicateDataSets = model.DuplicateDataSets
        };
    }
}

public sealed class AdminDuplicatingApplicationViewModelValidator : AbstractValidator<AdminDuplicatingApplicationViewModel>
{
	public AdminDuplicatingApplicationViewModelValidator()
	{
		// NotEmpty rejects Guid.Empty, and WithName makes messages use the JSON key.
		RuleFor(r => r.ApplicationId)
			.NotEmpty()
			.WithName("applicationId");
	}
}
