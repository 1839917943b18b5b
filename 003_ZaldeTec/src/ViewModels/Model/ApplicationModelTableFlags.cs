
/*
 * Holds init-only boolean flags for a model table; any flag left unset stays false, and records
 * with equal flags compare equal.
 */
namespace ZaldeTec.ViewModels.Model {
    public sealed record ApplicationModelTableFlags
    {
        public bool IsCalendar { get; init; }
        public bool IsHidden { get; init; }
        public bool CanReadDataSource { get; init; }
        public bool CanUpdate { get; init; }
        public bool CanDuplicate { get; init; }
        public bool IsSchedulePossible { get; init; }
        public bool IsToSacPossible { get; init; }
    }
}
