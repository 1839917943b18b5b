/*
 * Wraps one double compatibility value, set by the constructor and still writable afterwards.
 */
namespace ZaldeTec.ViewModels.Model {
    public sealed class CompatibilityIndexViewModel
    {
        public CompatibilityIndexViewModel(double compatibility)
        {
            Compatibility = compatibility;
        }

        public double Compatibility { get; set; }
    }
}
