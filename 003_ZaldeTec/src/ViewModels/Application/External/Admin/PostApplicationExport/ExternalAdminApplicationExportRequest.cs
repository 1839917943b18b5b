/*
 * Defines the JSON body for exporting applications to a server-side file path, with a mapper onto
 * AdminApplicationExportToServerRequest and a FluentValidation validator.
 */
using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplicationExport;

public sealed record ExternalAdminApplicationExportRequest
{
	[JsonPropertyName("applicationIds")]
	public required Guid[] ApplicationIds { get; init; }

	/// <summary>
	/// The JSON key "exportConnection" binds to NeedDataSourceExport.
	/// </summary>
	[JsonPropertyName("exportConnection")]
	public required bool NeedDataSourceExport { get; init; }

	[JsonPropertyName("exportSecurityRules")]
	public required bool ExportSecurityRules { get; init; }

	[JsonPropertyName("outputFilePath")]
	public required string OutputFilePath { get; init; }
}

internal static class ExternalAdminApplicationExportRequestMapper
{ 
	internal static AdminApplicationExportToServerRequest ToAdminApplicationExportToServerRequest(this ExternalAdminApplicationExportRequest request)
	{
		return new AdminApplicationExportToServerRequest()
		{
			AppIds = request.ApplicationIds,
			NeedDataSourceExport = request.NeedDataSourceExport,
			ExportSecurityRules = request.ExportSecurityRules,
			OutputFilePath = request.OutputFilePath,
		};
	}
}

public sealed class ExternalAdminApplicationExportRequestValidator : AbstractValidator<ExternalAdminApplicationExportRequest>
{
	public ExternalAdminApplicationExportRequestValidator()
	{
		// NotEmpty fails on a null or zero-length array, and on a null, empty or whitespace-only
		// path. WithName puts the JSON key in error messages. The two flags have no rules.
		RuleFor(request => request.ApplicationIds)
			.NotEmpty()
			.WithName("applicationIds");

		RuleFor(request => request.OutputFilePath)
			.NotEmpty()
			.WithName("outputFilePath");
	}
}
