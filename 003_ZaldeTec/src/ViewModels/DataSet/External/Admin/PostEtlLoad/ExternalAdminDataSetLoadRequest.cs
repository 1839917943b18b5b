/*
 * Body of an ETL load request; ForceReload stays false when "forceReload" is absent.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostEtlLoad;

public sealed record ExternalAdminDataSetLoadRequest
{
    [JsonPropertyName("forceReload")]
    public bool ForceReload { get; init; } = false;
}
