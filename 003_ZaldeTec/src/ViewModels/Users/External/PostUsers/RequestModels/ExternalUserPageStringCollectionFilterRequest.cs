/*
 * Wraps a sequence of string filters, the type the mapper returns for the computed collection
 * columns.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels {
  using System.Collections.Generic;

  public sealed record ExternalUserPageStringCollectionFilterRequest {
    public IEnumerable<ExternalUserPageStringFilterRequest>   Filters { get; init; }
  }
}
