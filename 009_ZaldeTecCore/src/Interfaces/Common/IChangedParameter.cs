namespace ZaldeTec.Core.Interfaces.Common
{
    /// <summary>
    /// Represents parameters that can be applied to custom error messages.
    /// </summary>
    public interface IChangedParameter
    {
        /// <summary>
        /// All four properties are settable, and the interface does not say which of them a given
        /// message fills.
        /// </summary>
        string ParameterName { get; set; }
        string OldValue { get; set; }
        string NewValue { get; set; }
        string Value { get; set; }
    }
}
