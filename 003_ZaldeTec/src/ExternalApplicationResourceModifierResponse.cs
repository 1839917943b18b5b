using System.Collections.Generic;
using System.Text.Json.Serialization;

// ReSharper disable NullableWarningSuppressionIsUsed

namespace ZaldeTec .ViewModels . Application . External .GetApplication {
  /// <summary>
  ///   Represents the data model for a resource modifier.
  /// </summary>
  public sealed record ExternalApplicationResourceModifierResponse {
    /// <summary>
    ///   Gets the URL of the resource modifier.
    /// </summary>
    /// <value>
    ///   The URL of the resource modifier.
    /// </value>
    public string?
    Self {
      // Unlike Children and Parent, Self has no JsonIgnore, so it is written as null when unset.
      get;

      init ;
    }


    /// <summary>
    ///   Gets or initializes the dictionary of child resource modifiers.
    /// </summary>
    /// <value>
    ///   The dictionary of child resource modifiers.
    /// </value>
    [ JsonIgnore ( Condition = JsonIgnoreCondition . WhenWritingNull ) ] public Dictionary < string , string >?
    Children {
      // Left out when null, so a modifier without children writes no key instead of an empty
      // object.
      get;

      init ;
    }


    /// <summary>
    ///   Gets or initializes the parent URL for the resource modifier. This property is only included in the JSON representation if it is not null.
    /// </summary>
    /// <value>
    ///   The parent URL for the resource modifier. Returns null if there is no parent URL specified.
    /// </value>
    [ JsonIgnore ( Condition = JsonIgnoreCondition . WhenWritingNull ) ] public string?
    Parent {
      get;
      init ;
    }
  }
}
