/*
 * Holds one parameter change as its name with old and new values, exposed through
 * IChangedParameter.
 */
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Core.SerializationTypes;

public sealed class ChangedParameterRecord : IChangedParameter
{
    /// <summary>
    /// The parameterless form lets serializers and object initializers fill the properties, which
    /// stay null until they are set.
    /// </summary>
    public ChangedParameterRecord() { }

    public ChangedParameterRecord(string parameterName, string oldValue, string newValue)
    {
        ParameterName = parameterName;
        OldValue = oldValue;
        NewValue = newValue;
    }

    public string ParameterName { get; set; }
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    public string Value { get; set; } = null;
}
