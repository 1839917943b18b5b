/*
 * Defines the record returned to external callers after a security rule is posted, and an
 * extension that builds it from the internal success response holding the database entity. The
 * mapper copies scalar fields directly, converts stored enums to their external counterparts with
 * ToEnum, and turns each stored filter into an ExternalSecurityFilter through the private helper.
 * The name from the internal data is carried into the body wrapper alongside the record.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Rule.External.PostRule;

public sealed record ExternalRuleResponse
{
    public int Id { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public Core.Enums.External.ExternalResourceType ResourceType { get; init; }
    public Core.Enums.External.ExternalSecurityRuleType SecurityRuleType { get; init; }

    /// <summary>
    /// Null, like UserFilter and Modifiers, when the entity's list is null, since the mapper
    /// converts with ?. and keeps null instead of producing an empty list.
    /// </summary>
    public List<ExternalSecurityFilter>? ResourceFilter { get; init; }

    public List<ExternalSecurityFilter>? UserFilter { get; init; }

    public List<Core.Enums.External.ExternalAllowOperationType>? Modifiers { get; init; }
    public bool Enable { get; init; }
    public DateTime DateCreated { get; init; }
    public DateTime? DateModified { get; init; }
    public string? ModifiedBy { get; init; }
    public bool IsDeleted { get; init; }
}

/// <summary>
/// Internal, so only this assembly can map entities to the external shape.
/// </summary>
internal static class ExternalRuleResponseMapper
{
    internal static ExternalSuccessWithDataResponse<ExternalRuleResponse> ToExternalRuleResponse(
        this Core.Responses.SuccessWithDataResponse<Database.Entities.SecurityRule> response)
    {
        // The success flag passes through unchanged; response.Data.Name labels the body and
        // response.Data.Value supplies the rule.
        return new ExternalSuccessWithDataResponse<ExternalRuleResponse>(response.Success,
            new ExternalBodyResponse<ExternalRuleResponse>(response.Data.Name,
                new ExternalRuleResponse
                {
                    Id = response.Data.Value.Id,
                    Name = response.Data.Value.Name,
                    Description = response.Data.Value.Description,
                    ResourceType =
                        response.Data.Value.ResourceType.ToEnum<Core.Enums.External.ExternalResourceType>(),
                    SecurityRuleType =
                        response.Data.Value.SecurityRuleType.ToEnum<Core.Enums.External.ExternalSecurityRuleType>(),
                    ResourceFilter =
                        response.Data.Value.ResourceFilter?.ConvertAll(ToExternalSecurityFilter),
                    UserFilter =
                        response.Data.Value.UserFilter
                            ?.ConvertAll(ToExternalSecurityFilter),
                    Modifiers = response.Data.Value.AllowOperations?.ConvertAll(modifier =>
                        modifier.ToEnum<Core.Enums.External.ExternalAllowOperationType>()),
                    Enable = response.Data.Value.Enable,
                    DateCreated = response.Data.Value.DateCreated,
                    DateModified = response.Data.Value.DateModified,
                    ModifiedBy = response.Data.Value.ModifiedBy,
                    IsDeleted = response.Data.Value.IsDeleted
                }));
    }

    /// <summary>
    /// Join is optional: a stored join is converted to the external join type, while a missing one
    /// stays null.
    /// </summary>
    private static ExternalSecurityFilter ToExternalSecurityFilter(Database.Entities.SecurityFilter filter)
    {
        return new ExternalSecurityFilter
        {
            Attribute = filter.Attribute,
            FilterType =
                filter.FilterType.ToEnum<Core.Enums.External.ExternalFilterType>(),
            Values = filter.Values,
            Join = filter.Join.HasValue
                ? filter.Join.GetValueOrDefault().ToEnum<Core.Enums.External.ExternalFilterJoinType>()
                : null
        };
    }
}
