namespace ZaldeTec.Core.Configuration.Interfaces;

/// <summary>
/// Interface désignant les options des background job.
/// </summary>
public interface IBackgroundJobSettings
{
    /// <summary>
    /// Active ou désactive le background job.
    /// </summary>
    bool IsEnabled { get; }
}
