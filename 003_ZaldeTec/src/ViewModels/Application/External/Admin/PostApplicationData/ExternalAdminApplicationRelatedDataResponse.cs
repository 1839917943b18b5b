/*
 * Response record holding a single Success string, built by an extension method that copies
 * Success from a core SuccessResponse.
 */
using ZaldeTec.Core.Responses;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.External.Admin.PostApplicationData;

public sealed record ExternalAdminApplicationRelatedDataResponse(string Success);

internal static class ExternalAdminApplicationRelatedDataResponseMapper
{
	internal static ExternalAdminApplicationRelatedDataResponse ToExternalAdminApplicationRelatedDataResponse(this SuccessResponse response)
	{
		return new ExternalAdminApplicationRelatedDataResponse(response.Success);
	}
}
