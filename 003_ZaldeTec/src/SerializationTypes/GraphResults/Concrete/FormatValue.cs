namespace ZaldeTec.SerializationTypes.GraphResults.Concrete;

/// <summary>
/// A conditional format that a value meets: the key of the rule and the value it was checked on.
/// </summary>
public class FormatValue
{
    /// <summary>
    /// Key of the conditional formatting rule.
    /// </summary>
    public string? Key { get; set; }

    public string? Value { get; set; }
}
