/*
 * Defines the JSON body for linking data sources and data sets to an application, with an
 * extension method that copies every field onto an ApplicationRelatedDataViewModel. A
 * FluentValidation validator checks the ids and the presence of both arrays.
 */
using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplicationData;

public sealed record ExternalAdminApplicationRelatedDataRequest
{
	[JsonPropertyName("application_id")]
	public required Guid ApplicationId { get; init; }

	[JsonPropertyName("datasource_id")]
	public required int DatasourceId { get; init; }

	[JsonPropertyName("data_sources")]
	public required int[] DataSources { get; init; }

	[JsonPropertyName("data_sets")]
	public required int[] DataSets { get; init; }

	/// <summary>
	/// Has no JsonPropertyName, so its JSON key follows the serializer's naming settings instead of
	/// a fixed snake_case key.
	/// </summary>
	public required string UserId { get; init; }
}

internal static class ExternalAdminApplicationRelatedDataRequestMapper
{
	internal static ApplicationRelatedDataViewModel ToApplicationRelatedDataViewModel(this ExternalAdminApplicationRelatedDataRequest request)
	{
		return new ApplicationRelatedDataViewModel()
		{
			ApplicationId = request.ApplicationId,
			DatasourceId = request.DatasourceId,
			DataSources = request.DataSources,
			DataSets = request.DataSets,
			UserId = request.UserId,
		};
	}
}

public sealed class ExternalAdminApplicationRelatedDataRequestValidator : AbstractValidator<ExternalAdminApplicationRelatedDataRequest>
{
	public ExternalAdminApplicationRelatedDataRequestValidator()
	{
		// NotEmpty rejects Guid.Empty here, and rejects 0 for DatasourceId below.
		RuleFor(request => request.ApplicationId)
			.NotEmpty();

		RuleFor(request => request.DatasourceId)
			.NotEmpty();

		// NotNull alone lets an empty array pass. UserId gets no rule.
		RuleFor(request => request.DataSources)
			.NotNull();

		RuleFor(request => request.DataSets)
			.NotNull();
	}
}
