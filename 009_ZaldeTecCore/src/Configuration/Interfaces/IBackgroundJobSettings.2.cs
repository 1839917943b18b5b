/*
 * Declares a settings contract exposing one read-only enabled flag for background jobs.
 */
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration.Interfaces
{
    public interface IBackgroundJobSettings
    {
        bool IsEnabled { get; }
    }
}
