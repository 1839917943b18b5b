/*
 * Immutable positional record giving a resource's own value, its parent and a string-keyed map of
 * its children.
 */
using System.Collections.Generic;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.ResponseModels;

public sealed record ExternalDashboardResourceModifierResponse(
    string Self,
    Dictionary<string, string> Children,
    string Parent);
