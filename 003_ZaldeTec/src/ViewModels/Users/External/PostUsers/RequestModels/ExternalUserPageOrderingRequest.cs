/*
 * Carries one ExternalSortDirection per user column, matching the thirteen columns of the filter
 * request but without its computed collection views. Each property is an enum, so a column not set
 * in an initializer keeps the enum's zero value rather than being absent.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels {
  using ZaldeTec.Core.Enums.External;

  /// <summary>
  /// Because enum properties can never be null, every column always has some direction value, even
  /// when none was given for it.
  /// </summary>
  public sealed record ExternalUserPageOrderingRequest {
    public ExternalSortDirection     UserName          { get; init; }
    public ExternalSortDirection     Email             { get; init; }
    public ExternalSortDirection     DisplayName       { get; init; }
    public ExternalSortDirection     IsActive          { get; init; }
    public ExternalSortDirection     DateCreated       { get; init; }
    public ExternalSortDirection     DateModified      { get; init; }
    public ExternalSortDirection     ModifiedBy        { get; init; }
    public ExternalSortDirection     IsAd              { get; init; }
    public ExternalSortDirection     AdDirectory       { get; init; }
    public ExternalSortDirection     LicenseType       { get; init; }
    public ExternalSortDirection     UserGroups        { get; init; }
    public ExternalSortDirection     UserConnectors    { get; init; }
    public ExternalSortDirection     LastLoginDate     { get; init; }
  }
}
