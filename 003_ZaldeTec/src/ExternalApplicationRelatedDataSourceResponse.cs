/*
 * Describes a data source linked to an application, with its type and the data sets drawn from it.
 * Only DataSets has a fixed JSON name, "data_sets", and the other properties follow the
 * serializer's naming.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec .ViewModels . Application . External .GetApplicationData {
  public sealed record ExternalApplicationRelatedDataSourceResponse {
    public int Id {
      get;

      init ;
    }


    public string
    Name {
      get;

      init ;
    }

    public ExternalDataSourceType
    DataSourceType {
      get;

      init ;
    }

    [ JsonPropertyName ( "data_sets" ) ] public List < ExternalApplicationRelatedDataSetResponse >
    DataSets {
      get;

      init ;
    }
  }
}
