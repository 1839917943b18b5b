namespace ZaldeTec.Resources.Localization;

/// <summary>
/// Keys of localized messages (callers pass nameof(member) to a string localizer); each member
/// returns its own key.
/// </summary>
public static class Messages
{
    public static string CannotDecryptConnectionString => nameof(CannotDecryptConnectionString);

    public static string RequiredFieldsAreNotSpecified => nameof(RequiredFieldsAreNotSpecified);
}
