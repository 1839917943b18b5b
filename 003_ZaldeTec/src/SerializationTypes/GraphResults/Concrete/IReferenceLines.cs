/*
 * Implemented by graph results that carry reference lines keyed by string.
 */
using ZaldeTec.SerializationTypes.DashboardItem;
using System.Collections.Generic;

namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

public interface IReferenceLines
{
    Dictionary<string, ReferenceLineResponse> ReferenceLines { get; set; }
}
