namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Background job queued after a user was edited: it mails the user their account data.
/// </summary>
public interface ISendUserInfoJob
{
    /// <summary>
    /// Nothing is sent when outgoing mail is disabled, the user is unknown or has no email.
    /// </summary>
    Task ExecuteAsync(string userId);
}
