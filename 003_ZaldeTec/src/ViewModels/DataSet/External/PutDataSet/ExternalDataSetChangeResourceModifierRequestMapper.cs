/*
 * Copies Self, Children and Parent from the external access modifier request into a
 * ResourceModifierViewModel, and returns null for a null request so optional modifiers pass
 * straight through.
 */
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet;

internal static class ExternalDataSetChangeResourceModifierRequestMapper
{
    internal static ResourceModifierViewModel? ToResourceModifierViewModel(this ExternalDataSetChangeResourceModifierRequest? modifier)
    {
        return modifier is not null
            ? new ResourceModifierViewModel
            {
                Self = modifier.Self,
                Children = modifier.Children,
                Parent = modifier.Parent
            }
            : null;
    }
}
