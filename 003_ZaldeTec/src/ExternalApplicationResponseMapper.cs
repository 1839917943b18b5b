/*
 * Maps an ApplicationInfoExportViewModel to the external response. The public mapper copies each
 * scalar field one to one and passes AccessModifiers to a private helper, which returns null for a
 * null modifier and otherwise copies Self, Children and Parent.
 */
namespace ZaldeTec .ViewModels . Application . External .GetApplication {
  internal static class ExternalApplicationResponseMapper {
    internal static ExternalApplicationResponse ToExternalApplicationResponse ( this ApplicationInfoExportViewModel application ) { return new ExternalApplicationResponse {
      ApplicationId = application . ApplicationId , ApplicationOriginalId = application . ApplicationOriginalId , Name = application . Name , Description =
      application . Description , DirectoryId = application . DirectoryId , Icon = application . Icon , DatasourceId = application . DatasourceId ,
      DatasourceName = application . DatasourceName , AccessModifiers = application . AccessModifiers . ToExternalApplicationResourceModifierResponse ( ) ,
    } ; }

    /// <summary>
    /// This is an extension on a nullable receiver, so it can be called on a null AccessModifiers
    /// without throwing. Children is assigned by reference, so the response shares the view model's
    /// dictionary.
    /// </summary>
    private static ExternalApplicationResourceModifierResponse?
    ToExternalApplicationResourceModifierResponse ( this ResourceModifierViewModel? modifier ) { return modifier is not null ? new ExternalApplicationResourceModifierResponse {
      Self = modifier . Self , Children = modifier . Children , Parent = modifier . Parent , } : null; }
  }
}
