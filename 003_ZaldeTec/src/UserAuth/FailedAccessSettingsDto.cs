/*
 * Carries the failed-access policy: whether it applies, the failure threshold, the chosen action
 * and any settings that action needs.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.UserAuth;

public sealed class FailedAccessSettingsDto
{
    public bool IsEnabled { get; set; }
    public int? AccessFailedCount { get; set; }
    public UserFailedAccessAction? Action { get; set; }
    public IFailedAccessActionSettings? ActionSettings { get; set; }
}
