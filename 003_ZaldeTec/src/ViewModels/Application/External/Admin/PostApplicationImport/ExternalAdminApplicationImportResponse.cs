/*
 * Response for import. Its members come from BaseExternalSuccessResponse, with none added.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplicationImport;

public sealed record ExternalAdminApplicationImportResponse : BaseExternalSuccessResponse;
