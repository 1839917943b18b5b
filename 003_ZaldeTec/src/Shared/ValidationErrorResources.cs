namespace ZaldeTec.Shared.Properties;

/// <summary>
/// Messages of validation attributes (ErrorMessageResourceType). {0} is the field name, {1} the
/// limit.
/// </summary>
public static class ValidationErrorResources
{
    public static string MaxLengthErrorMessage => "The field {0} must have at most {1} elements or characters.";
}
