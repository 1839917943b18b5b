namespace ZaldeTec.ApiControllers;

/// <summary>
/// Localizer keys of the controllers' messages.
/// </summary>
public static class ErrorMessages
{
    /// <summary>
    /// Key of the message answering a successful user edit.
    /// </summary>
    public const string UserWasModifiedSuccessfully = nameof(UserWasModifiedSuccessfully);
}
