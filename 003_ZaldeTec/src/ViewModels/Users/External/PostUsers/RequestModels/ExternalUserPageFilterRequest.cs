/*
 * Groups one filter per user column for an external user page request, using string, boolean and
 * nullable date filter types. Three list-like columns also expose a collection view, built on each
 * read by passing the column's string filter and a ", " separator to
 * ExternalUserPageFilterModelsMapper.ToStringCollectionFilter.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels {
  using ZaldeTec.ViewModels.Users.External.PostUsers.Mappers;

  /// <summary>
  /// Record equality compares backing fields only, so the three computed collection properties take
  /// no part in it.
  /// </summary>
  public sealed record ExternalUserPageFilterRequest {
    public ExternalUserPageStringFilterRequest                         UserName           { get; init; }
    public ExternalUserPageStringFilterRequest                         Email              { get; init; }
    public ExternalUserPageStringFilterRequest                         DisplayName        { get; init; }
    public ExternalUserPageBooleanFilterRequest                        IsActive           { get; init; }
    /// <summary>
    /// Both creation and modification dates use the nullable date filter, which carries only a
    /// Between range.
    /// </summary>
    public ExternalUserPageNullableDateFilterRequest                   DateCreated        { get; init; }
    public ExternalUserPageNullableDateFilterRequest                   DateModified       { get; init; }
    public ExternalUserPageStringFilterRequest                         ModifiedBy         { get; init; }
    public ExternalUserPageBooleanFilterRequest                        IsAd               { get; init; }
    public ExternalUserPageStringFilterRequest                         AdDirectory        { get; init; }
    /// <summary>
    /// Has no setter or init, so callers cannot supply it; every read recomputes it from
    /// AdDirectory.
    /// </summary>
    public ExternalUserPageStringCollectionFilterRequest               AdDirectoryCollection {
      get => ExternalUserPageFilterModelsMapper.ToStringCollectionFilter(AdDirectory, ", ");
    }
    public ExternalUserPageStringFilterRequest                         LicenseType        { get; init; }
    public ExternalUserPageStringFilterRequest                         UserGroups         { get; init; }
    /// <summary>
    /// Recomputed from UserGroups on each read, like AdDirectoryCollection.
    /// </summary>
    public ExternalUserPageStringCollectionFilterRequest               UserGroupsCollection {
      get => ExternalUserPageFilterModelsMapper.ToStringCollectionFilter(UserGroups, ", ");
    }
    public ExternalUserPageStringFilterRequest                         UserConnectors     { get; init; }
    /// <summary>
    /// Same pattern, derived from UserConnectors.
    /// </summary>
    public ExternalUserPageStringCollectionFilterRequest               UserConnectorsCollection {
      get => ExternalUserPageFilterModelsMapper.ToStringCollectionFilter(this.UserConnectors, ", ");
    }
    public ExternalUserPageNullableDateFilterRequest                   LastLoginDate      { get; init; }
  }
}
