/*
 * Holds the transfer id and optional status that the load mapper copies from a dataset load
 * conflict DTO.
 */
namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostEtlLoad;

public sealed record ExternalAdminDataSetLoadConflictResponse
{
    public int TransferId { get; init; }

    public string? Status { get; init; }

    public ExternalAdminDataSetLoadConflictResponse(int transferId, string? status) =>
        (TransferId, Status) = (transferId, status);
}
