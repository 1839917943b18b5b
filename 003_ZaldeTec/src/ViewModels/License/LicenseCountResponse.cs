/*
 * Response wrapper whose Data holds a list of LicenseTypeViewRecord entries.
 */
using System.Collections.Generic;

namespace ZaldeTec.ViewModels.License;

public sealed record LicenseCountResponse
{
    public List<LicenseTypeViewRecord> Data { get; set; }
}
