/*
 * Describes one data set linked to an application: its id, its name, whether the link is direct,
 * and its fields. Fields is omitted from the JSON when null, while the other three are always
 * written.
 */
using System.Collections.Generic;
using System.Text .Json .Serialization ;

namespace ZaldeTec .ViewModels . Application . External .GetApplicationData {
  public sealed record ExternalApplicationRelatedDataSetResponse {
    public int Id {
      get;

      init ;
    }


    public string
    Name {
      get;

      init ;
    }

    public bool
    IsDirect {
      get;

      init ;
    }

    [ JsonIgnore ( Condition = JsonIgnoreCondition . WhenWritingNull ) ] public List < ExternalApplicationDataSetFieldResponse >
    Fields {
      get;

      init ;
    }
  }
}
