/*
 * Describes one changed parameter by name, with optional old and new values and a non-nullable
 * Value.
 */
namespace ZaldeTec.Core.Interfaces.Common
{
    public interface IChangedParameter
    {
        public string ParameterName { get; set; } 
        public string? OldValue { get; set; } 
        public string? NewValue { get; set; }
        public string Value { get; set; }
    }
}
