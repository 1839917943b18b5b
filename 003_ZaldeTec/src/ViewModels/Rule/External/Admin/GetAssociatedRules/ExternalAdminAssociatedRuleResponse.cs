/*
 * Holds the id and name returned for each associated rule, with an extension method that builds
 * one from a RuleAssociatedShortDto's RuleId and Name.
 */
using ZaldeTec.DTOs.RulesDTOs;

namespace ZaldeTec.ViewModels.Rule.External.Admin.GetAssociatedRules;

public sealed record ExternalAdminAssociatedRuleResponse
{
    public ExternalAdminAssociatedRuleResponse(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public int Id { get; init; }

    public string Name { get; init; }
}

internal static class ExternalAdminRuleResponseMapper
{
    internal static ExternalAdminAssociatedRuleResponse ToExternalAdminAssociatedRuleResponse(
        this RuleAssociatedShortDto rule)
        => new(rule.RuleId,
            rule.Name);
}
