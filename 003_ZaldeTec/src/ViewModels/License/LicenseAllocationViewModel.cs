/*
 * Pairs a license type name with a list of user strings.
 */
using System.Collections.Generic;

namespace ZaldeTec.ViewModels.License {
    public sealed class LicenseAllocationViewModel
    {
        public string LicenseType { get; set; }
        public List<string> Users { get; set; }
    }
}
