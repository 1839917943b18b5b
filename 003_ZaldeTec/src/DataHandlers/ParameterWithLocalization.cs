namespace ZaldeTec.SerializationTypes;

/// <summary>
/// One field of a data source's connection form, as the handlers describe it to the client:
/// the parameter's name, its caption in the user's language and how the client shows it.
/// </summary>
public class ParameterWithLocalization
{
    public string Name { get; set; }

    public string LocalizedName { get; set; }

    /// <summary>
    /// The input kind, one of <see cref="ParamType"/> or another kind the client knows ("file",
    /// "textarea", ...).
    /// </summary>
    public string Type { get; set; }

    public bool Required { get; set; }

    /// <summary>
    /// The value is stored encrypted (passwords, keys).
    /// </summary>
    public bool IsEncrypted { get; set; }

    /// <summary>
    /// The choices of a <see cref="ParamType.DROPDOWN"/> field.
    /// </summary>
    public List<ParameterOption> Options { get; set; }

    public static class ParamType
    {
        public const string TEXT = "text";
        public const string NUMBER = "number";
        public const string PASSWORD = "password";
        public const string CHECKBOX = "checkbox";
        public const string DROPDOWN = "dropdown";
    }

    public class ParameterOption
    {
        public string Value { get; set; }

        public string Title { get; set; }
    }
}
