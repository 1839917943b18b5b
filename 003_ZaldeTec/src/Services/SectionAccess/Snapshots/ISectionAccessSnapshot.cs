namespace ZaldeTec.Services.SectionAccess.Snapshots;

/// <summary>
/// Marks a result of a section-access check (dashboard restrictions, model preview restrictions,
/// matched access rules) that SectionAccessResult can carry.
/// </summary>
public interface ISectionAccessSnapshot
{
}
