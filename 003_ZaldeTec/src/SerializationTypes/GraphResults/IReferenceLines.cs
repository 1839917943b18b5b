/*
 * Exposes a settable dictionary of reference line responses keyed by string.
 */
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.GraphResults;

public interface IReferenceLines
{
    public Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; }
}
