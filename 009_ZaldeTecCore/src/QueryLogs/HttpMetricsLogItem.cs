/*
 * Pairs request context information with a sequence of metrics step entries.
 */
using System.Collections.Generic;

namespace ZaldeTec.Core.QueryLogs;

public sealed class HttpMetricsLogItem
{
    public HttpRequestContext RequestInfo { get; init; } = null!;
    public IEnumerable<MetricsLogItem> MetricsSteps { get; init; } = null!;
}
