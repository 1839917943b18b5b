/*
 * Holds the lockout length, in minutes, applied when failed sign-ins trigger a block.
 */
namespace ZaldeTec.UserAuth
{
    public sealed class FailedAccessActionBlockSettings : IFailedAccessActionSettings
    {
        public int BlockOnMinutes { get; set; }
    }
}
