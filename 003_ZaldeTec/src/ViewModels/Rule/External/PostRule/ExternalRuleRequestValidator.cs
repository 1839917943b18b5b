/*
 * Validates an incoming external security rule with FluentValidation, registering all rules in the
 * constructor. Filter lists must be non-empty, each filter needs a non-null value list, and
 * license-type and data-source filters must hold values that parse as their enum. Modifiers are
 * checked against the operations ResourceService reports for the resource type, so the service is
 * kept in a field.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using QLicenseCore;
using System.Text.RegularExpressions;

namespace ZaldeTec.ViewModels.Rule.External.PostRule;

public sealed class ExternalRuleRequestValidator : AbstractValidator<ExternalRuleRequest>
{
    private readonly ResourceService _resourceService;

    public ExternalRuleRequestValidator(ResourceService resourceService, IStringLocalizer<ZaldeTec.SharedResource> localizer)
    {
        _resourceService = resourceService;

        // Filters on other attributes, or with null values, pass this check; null value lists are
        // rejected by the per-filter rule below.
        RuleFor(request => request.UserFilter).NotEmpty().Must(HaveValidBILicenseTypes)
            .WithMessage(localizer["SecurityRule."].ToString());
        RuleForEach(request => request.UserFilter).NotEmpty().Must(HaveValidFilterValues)
            .WithMessage(localizer["SecurityRule."].ToString());
        RuleFor(request => request).Must(HaveValidResourceFilter).WithMessage(localizer["SecurityRule."].ToString());
        RuleFor(request => request.Modifiers).NotEmpty();
        // Bundles modifiers, resource type and name into one record so a single predicate can see
        // all three.
        RuleFor(request => new ExternalRuleValidator(request.Modifiers, request.ResourceType, request.Name))
            .Must(HaveValidModifiers).WithMessage(localizer["SecurityRule."].ToString());
        RuleFor(request => request.ResourceFilter).Must(HaveValidResourceType)
            .WithMessage(localizer["SecurityRule."].ToString());
        RuleForEach(request => request.ResourceFilter).NotEmpty().Must(HaveValidFilterValues)
            .WithMessage(localizer["SecurityRule."].ToString());
    }

    private bool HaveValidModifiers(ExternalRuleValidator validator)
    {
        // The pattern is unanchored, so any name containing "Admin" followed by at least one
        // character, such as "MyAdminRule", skips the modifier check; "Admin" alone does not.
        if (Regex.IsMatch(validator.Name, "Admin.+", RegexOptions.IgnoreCase))
            return true;
        var operationResult = _resourceService.GetModifiersForResources((int)validator.ResourceType);
        // Each modifier becomes its description or name, and the results are flattened; every
        // element must be in the list held for this resource type. An empty modifier list passes
        // here but fails NotEmpty.
        return validator.AllowOperations.Select(operationType => NamingHelper.GetEnumDescriptionOrName(operationType))
            .SelectMany(x => x).All(operationResult.Result[(int)validator.ResourceType].Contains);
    }

    private static bool HaveValidResourceFilter(ExternalRuleRequest request)
    {
        // An empty resource filter is not accepted (no current resource type or operation, such as
        // the former Settings/ViewAll, allows a rule without one).
        return request.ResourceFilter.Count != 0;
    }

    private static bool HaveValidBILicenseTypes(List<ExternalSecurityFilter> filters)
    {
        return filters.All(filter => filter.Attribute != "UserLicenseReference.UserLicense.LicenseType" ||
                                     filter.Values is null ||
                                     filter.Values.All(value => Enum.TryParse(typeof(BILicenseTypes), value, out _)));
    }

    private static bool HaveValidResourceType(List<ExternalSecurityFilter> filters)
    {
        return filters.All(filter => filter.Attribute != "DataSourceType" ||
                                     filter.Values is null ||
                                     filter.Values.All(value => Enum.TryParse(typeof(Core.Enums.DataSourceType), value, out _)));
    }

    private static bool HaveValidFilterValues(ExternalSecurityFilter filter)
    {
        return filter.Values is not null;
    }
}
