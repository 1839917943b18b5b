/*
 * Response for duplicating an application. Its members come from BaseExternalSuccessResponse, with
 * none added.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostDuplicateApplication;

public sealed record ExternalAdminDuplicateApplicationResponse : BaseExternalSuccessResponse;
