/*
 * Groups a rule's modifiers, resource type and name for one validation predicate.
 */
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Rule.External.PostRule
{
    internal sealed record ExternalRuleValidator(
        List<ExternalAllowOperationType> AllowOperations,
        ExternalResourceType ResourceType,
        string Name
    );
}
