namespace ZaldeTec.UserAuth
{
    /// <summary>
    /// Settings of the action taken when a user exceeds the allowed number of failed sign-ins
    /// (<see cref="FailedAccessSettingsDto.ActionSettings"/>); each action that needs settings has its
    /// own class, e.g. <see cref="FailedAccessActionBlockSettings"/> for a timed block.
    /// </summary>
    public interface IFailedAccessActionSettings
    {
    }
}
