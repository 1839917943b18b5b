/*
 * Records a user's section-access evaluation: full access, no matching rules, or restricted with
 * omitted names and RLS values. FullAccess counts as having matched rules. Restricted keeps the
 * given lists by reference.
 */
namespace ZaldeTec.Services.SectionAccess.Snapshots;

public sealed record SectionAccessAccessSnapshot(
    bool IsFullAccess,
    bool HasMatchedRules,
    List<string> Omits,
    List<string> RlsValues) : ISectionAccessSnapshot
{
    public static SectionAccessAccessSnapshot FullAccess()
        => new(IsFullAccess: true, HasMatchedRules: true, new List<string>(), new List<string>());

    public static SectionAccessAccessSnapshot WithoutMatchedRules()
        => new(IsFullAccess: false, HasMatchedRules: false, new List<string>(), new List<string>());

    public static SectionAccessAccessSnapshot Restricted(List<string> omits, List<string> rlsValues)
        => new(IsFullAccess: false, HasMatchedRules: true, omits, rlsValues);
}
