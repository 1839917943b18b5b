/*
 * Copies a core SuccessResponse into the delete response record field by field, so any null
 * Success, Id or Errors is left out when the record is serialized.
 */
using ZaldeTec .Core . Responses ;

namespace ZaldeTec .ViewModels . Application . External .DeleteApplication {
  internal static class ExternalApplicationDeleteResponseMapper {
    internal static ExternalApplicationDeleteResponse ToExternalApplicationDeleteResponse ( this SuccessResponse response ) { return new ExternalApplicationDeleteResponse {
      Success = response . Success , Id = response . Id , Errors = response . Errors
    } ; }
  }
}
