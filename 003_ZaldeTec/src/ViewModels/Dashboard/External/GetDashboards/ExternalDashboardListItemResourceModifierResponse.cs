/*
 * Immutable record with three values: a Self string, a Children map from string keys to string
 * values, and a Parent string.
 */
namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboards;

public sealed record ExternalDashboardListItemResourceModifierResponse
{
  /// <summary>
  /// The dictionary is stored by reference, so later changes the caller makes to it show through
  /// Children.
  /// </summary>
  public ExternalDashboardListItemResourceModifierResponse(string self, Dictionary<string, string> children, string parent)
  {
    Self = self;
    Children = children;
    Parent = parent;
  }

  public string Self { get; init; }
  public Dictionary<string, string> Children { get; init; }
  public string Parent { get; init; }
}
