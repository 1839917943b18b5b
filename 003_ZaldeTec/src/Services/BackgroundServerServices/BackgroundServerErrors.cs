namespace ZaldeTec.Services.BackgroundServerServices;

/// <summary>
/// Messages of the errors that BackgroundServerManagerService reports when it starts or stops the
/// background job server of this instance.
/// </summary>
public static class BackgroundServerErrors
{
    public const string UnsupportedActionToServer =
        "This action cannot be applied to the server due to the lack of its support.";

    public const string ActionToInstanceBackgroundServerFailedException =
        "The action to the background server of the instance failed.";
}
