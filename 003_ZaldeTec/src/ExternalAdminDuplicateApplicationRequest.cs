/*
 * Carries the body of a request to duplicate an application: the source application id, a user id,
 * and whether its data sets are copied too.
 */
using System;
using System.Text .Json .Serialization ;

namespace ZaldeTec .ViewModels . Application . External .Admin .PostDuplicateApplication {
  public sealed record ExternalAdminDuplicateApplicationRequest {
    [ JsonPropertyName ( "id" ) ]
    public Guid
    Id {
      get;

      init ;
    }


    /// <summary>
    /// This property has no JsonPropertyName, so its JSON name follows the serializer's naming
    /// settings.
    /// </summary>
    public string
    UserId {
      get;

      init ;
    }

    [ JsonPropertyName ( "duplicateDatasets" ) ]
    public bool
    DuplicateDataSets {
      get;

      init ;
    }
  }
}
