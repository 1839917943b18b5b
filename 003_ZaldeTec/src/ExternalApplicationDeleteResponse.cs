/*
 * Shapes the result of deleting an application as JSON. A null Success is omitted when writing,
 * and so are Id and Errors at their default, which for these nullable reference types is null.
 */
using System.Collections.Generic;
using System.Text .Json .Serialization ;

#pragma warning disable CRR0029

namespace ZaldeTec .ViewModels . Application . External .DeleteApplication {
  public sealed record ExternalApplicationDeleteResponse {
    [ JsonIgnore ( Condition = JsonIgnoreCondition . WhenWritingNull ) ] public string?
    Success {
      get;

      init ;
    }


    [ JsonIgnore ( Condition = JsonIgnoreCondition . WhenWritingDefault ) ] public string?
    Id {
      get;

      init ;
    }


    [ JsonIgnore ( Condition = JsonIgnoreCondition . WhenWritingDefault ) ] public List < string >?
    Errors {
      get;

      init ;
    }
  }
}
