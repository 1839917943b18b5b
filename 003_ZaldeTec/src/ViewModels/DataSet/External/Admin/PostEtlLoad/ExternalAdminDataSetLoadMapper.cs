/*
 * Extension methods convert the external admin load contracts to and from internal types. The
 * incoming request keeps only its force-reload flag, and the load result and conflict DTOs become
 * the external response records.
 */
namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostEtlLoad;

internal static class ExternalAdminDataSetLoadMapper
{
    internal static DataSetLoadRequest ToDataSetLoadRequest(this ExternalAdminDataSetLoadRequest request)
    {
        return new DataSetLoadRequest { forceReload = request.ForceReload };
    }

    internal static ExternalAdminDataSetLoadResponse ToExternalAdminDataSetLoadResponse(
            this DTOs.DataSetDTOs.LoadDataSetResponseDto response)
    {
        // The success response is wrapped one level deep, in a value record built from status
        // first and then id.
        return new ExternalAdminDataSetLoadResponse(
            new ExternalAdminDataSetLoadResponseValue(response.Status, response.Id)
        );
    }

    internal static ExternalAdminDataSetLoadConflictResponse ToExternalAdminDataSetLoadConflictResponse(
            this DTOs.DataSetDTOs.LoadDataSetConflictResponseDto response)
    {
        return new ExternalAdminDataSetLoadConflictResponse(response.TransferId, response.Status);
    }
}
