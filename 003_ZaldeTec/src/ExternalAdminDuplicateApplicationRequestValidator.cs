/*
 * Validates the duplicate request with FluentValidation, checking only Id: Guid.Empty fails and is
 * reported under the name "id". UserId and DuplicateDataSets have no rules.
 */
using FluentValidation ;

namespace ZaldeTec .ViewModels . Application . External .Admin .PostDuplicateApplication {
  public sealed class
  ExternalAdminDuplicateApplicationRequestValidator : AbstractValidator < ExternalAdminDuplicateApplicationRequest > {
    public ExternalAdminDuplicateApplicationRequestValidator ( ) { RuleFor ( request => request . Id ) . NotEmpty ( ) . WithName ( "id" ) ; }
  }
}
