/*
 * Defines the JSON shape returned for one application. Each property has an explicit
 * JsonPropertyName, so these names override any naming policy set on the serializer.
 */
using System;
using System.Text .Json .Serialization ;

namespace ZaldeTec .ViewModels . Application . External .GetApplication {
  /// <summary>
  ///   Represents the response containing information about an external application.
  /// </summary>
  public sealed record ExternalApplicationResponse {
    /// <summary>
    /// Written as "id", not "applicationId".
    /// </summary>
    [ JsonPropertyName ( "id" ) ] public Guid
    ApplicationId {
      get;

      init ;
    }


    /// <summary>
    /// A nullable Guid with no JsonIgnore, so a missing value is still written as "originalId":
    /// null.
    /// </summary>
    [ JsonPropertyName ( "originalId" ) ] public Guid?
    ApplicationOriginalId {
      get;

      init ;
    }


    [ JsonPropertyName ( "name" ) ] public string
    Name {
      get;

      init ;
    }


    [ JsonPropertyName ( "description" ) ] public string?
    Description {
      get;

      init ;
    }


    [ JsonPropertyName ( "directoryId" ) ] public int
    DirectoryId {
      get;

      init ;
    }


    [ JsonPropertyName ( "icon" ) ] public string?
    Icon {
      get;

      init ;
    }


    [ JsonPropertyName ( "datasourceId" ) ] public int
    DatasourceId {
      get;

      init ;
    }


    [ JsonPropertyName ( "datasourceName" ) ] public string?
    DatasourceName {
      get;

      init ;
    }


    /// <summary>
    /// The mapper sets this to null when the source has no modifiers, and the JSON then carries an
    /// explicit null rather than dropping the property.
    /// </summary>
    [ JsonPropertyName ( "accessModifiers" ) ] public ExternalApplicationResourceModifierResponse?
    AccessModifiers {
      get;

      init ;
    }
  }
}
