/*
 * Turns internal FilterTypes into the external response, mapping each of the four lists element by
 * element.
 */
using ZaldeTec.Resources;

namespace ZaldeTec.ViewModels.Dashboard.External.GetFilterTypes;

internal static class ExternalFilterTypesResponseMapper
{
  /// <summary>
  /// ConvertAll builds a new list of the same length and order for each kind; if a source list is
  /// null, calling ConvertAll on it throws NullReferenceException.
  /// </summary>
  internal static ExternalFilterTypesResponse ToExternalFilterTypesResponse(this FilterTypes filters) => new()
  {
    String = filters.String.ConvertAll(ToExternalFilterTypeResponse),
    Numeric = filters.Numeric.ConvertAll(ToExternalFilterTypeResponse),
    Datetime = filters.Datetime.ConvertAll(ToExternalFilterTypeResponse),
    Boolean = filters.Boolean.ConvertAll(ToExternalFilterTypeResponse)
  };

  /// <summary>
  /// Copies name, title and input one to one into the positional record.
  /// </summary>
  private static ExternalFilterTypeResponse ToExternalFilterTypeResponse(FilterType filter)
    => new(filter.Name, filter.Title, filter.Input);
}
