namespace ZaldeTec.Services.SectionAccess.OperationResults;

/// <summary>
/// Outcome of evaluating section access rules for an application/dashboard.
/// </summary>
public enum SectionAccessResultStatus
{
  /// <summary>
  /// Explicit values keep each status number fixed if members are reordered.
  /// </summary>
  Success = 0,
  AccessDenied = 1,
  Error = 2
}
