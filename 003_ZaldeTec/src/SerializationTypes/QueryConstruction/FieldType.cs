/*
 * Bit flags for the roles a field plays in query construction.
 */
namespace ZaldeTec.SerializationTypes.QueryConstruction {
    using System;

    /// <summary>
    /// Each value is a power of two, so roles combine: Measure | Filter is 3.
    /// </summary>
    [Flags]
    public enum FieldType {
        None = 0,
        Measure = 1,
        Filter = 2,
        Dimension = 4,
        Order = 8,
        Other = 16,
    }
}
