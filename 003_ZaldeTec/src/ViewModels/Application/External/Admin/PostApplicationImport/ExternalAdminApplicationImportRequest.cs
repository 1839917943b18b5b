/*
 * Defines the JSON body for importing an application from a server file into a directory, with a
 * mapper onto ApplicationImportFromServerRequest and a FluentValidation validator.
 */
using System.Text.Json.Serialization;
using FluentValidation;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplicationImport;

public sealed record ExternalAdminApplicationImportRequest
{
	[JsonPropertyName("filePath")]
	public required string FilePath { get; init; }

	[JsonPropertyName("directoryId")]
	public required int DirectoryId { get; init; }

	/// <summary>
	/// The JSON key "exportData" binds to NeedDataSourceExport, even though this is an import.
	/// </summary>
	[JsonPropertyName("exportData")]
	public required bool NeedDataSourceExport { get; init; }
	
	[JsonPropertyName("exportSecurityRules")]
	public required bool ExportSecurityRules { get; init; }
}

internal static class ExternalAdminApplicationImportRequestMapper
{
	internal static ApplicationImportFromServerRequest ToApplicationImportFromServerRequest(this ExternalAdminApplicationImportRequest request)
	{
		return new ApplicationImportFromServerRequest()
		{
			FilePath = request.FilePath,
			DirectoryId = request.DirectoryId,
			NeedDataSourceExport = request.NeedDataSourceExport,
			ExportSecurityRules = request.ExportSecurityRules,
		};
	}
}

public sealed class ExternalAdminApplicationImportRequestValidator : AbstractValidator<ExternalAdminApplicationImportRequest>
{
	public ExternalAdminApplicationImportRequestValidator()
	{
		// FilePath fails if null, empty or whitespace. DirectoryId fails at 0. Both flags go
		// unchecked. WithName reports the JSON keys in errors.
		RuleFor(request => request.FilePath)
			.NotEmpty()
			.WithName("filePath");

		RuleFor(request => request.DirectoryId)
			.NotEmpty()
			.WithName("directoryId");
	}
}
