namespace ZaldeTec.Core.Interfaces.Common 
{ 
    /// <summary>
    /// Represents a parameter.
    /// </summary>
    public interface IParameter
    {
        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the value of the parameter.
        /// </summary>
        string Value { get; }
    }
}
