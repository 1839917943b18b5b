/*
 * Reads the entry assembly's informational version and drops any build metadata after the first
 * plus sign, throwing when no usable version remains.
 */
using System.Reflection;

namespace ZaldeTec.Infrastructure.Helpers
{
    /// <summary>
    /// Represents helper methods for application
    /// </summary>
    public static class AppHelper
    {
        /// <summary>
        /// Returns the application version.
        /// </summary>
        /// <returns></returns>
        public static string GetAppVersion()
        {
            var version = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            // A missing entry assembly or attribute leaves version null and throws here.
            ArgumentException.ThrowIfNullOrEmpty(version, nameof(version));

            if (version.Contains('+'))
            {
                version = version.Split('+')[0];
            }

            // A value starting with '+' splits to an empty first part, which this second check
            // rejects.
            ArgumentException.ThrowIfNullOrEmpty(version, nameof(version));

            return version;
        }
    }
}
