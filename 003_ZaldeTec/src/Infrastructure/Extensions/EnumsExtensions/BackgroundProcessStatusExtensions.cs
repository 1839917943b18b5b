/*
 * Exposes the visible BackgroundProcessStatus values as a map from integer value to name, built
 * once on first request and reused afterwards.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Infrastructure.Extensions.EnumsExtensions
{
    public class BackgroundProcessStatusExtensions
    {
        /// <summary>
        /// Lazy defers building until the first call, and its default mode builds it only once even
        /// under concurrent access.
        /// </summary>
        private static readonly Lazy<Dictionary<int, string>> _visibleValues = new Lazy<Dictionary<int, string>>(() =>
            EnumExtensions.GetVisibleValues<BackgroundProcessStatus>().ToDictionary(s => (int)s, s => s.ToString())
        );

        public static IReadOnlyDictionary<int, string> GetVisibleValues() => _visibleValues.Value;
    }
}
