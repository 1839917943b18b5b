/*
 * Maps a GraphTypeSchema onto the external graph type response and converts its type and license
 * values to external enums through ToEnum.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.ViewModels.Dashboard.External.GetGraphTypes;

internal static class ExternalGraphTypeResponseMapper
{
  /// <summary>
  /// Each DataConfigSchema entry becomes a new config response. MinFieldsCount and LockOn stay null
  /// when their source is null; otherwise LockOn becomes a new dictionary with the same keys.
  /// HideOn is assigned directly without conversion. A null DataConfigSchema throws on ConvertAll.
  /// </summary>
  internal static ExternalGraphTypeResponse ToExternalGraphTypeResponse(this GraphTypeSchema graph) => new()
  {
    Id = graph.Id,
    SortOrder = graph.SortOrder,
    Type = graph.Type.Graph.ToEnum<Core.Enums.External.ExternalGraphType>(),
    Title = graph.Title,
    DataConfigSchema = graph.DataConfigSchema.ConvertAll(config => new ExternalGraphTypeDataConfigResponse
    {
      Name = config.Name,
      Title = config.Title,
      Type = config.Type.ToEnum<Core.Enums.External.ExternalGraphDataConfigSchemaType>(),
      Max = config.Max,
      MinFieldsCount = (config.MinFieldsCount is not null) ? new ExternalGraphTypeMinimumFieldsResponse { Count = config.MinFieldsCount.Count, Related = config.MinFieldsCount.Related } : null,
      LockOn = config.LockOn?.ToDictionary(
              pair => pair.Key,
              pair => new ExternalGraphTypeLockOnResponse
              {
                Qty = pair.Value.Qty,
                OverrideMax = pair.Value.OverrideMax
              }
          ),
      HideOn = config.HideOn
    }),
    LicenseAction = graph.LicenseAction.ToEnum<Core.Enums.External.ExternalLicenseAction>(),
    LicenseMessage = graph.LicenseMessage,
    BlockMessage = graph.BlockMessage,
    LicenseLink = graph.LicenseLink,
  };
}
