/*
 * Declares a settings contract whose Section name System.Text.Json excludes from serialization.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Configuration.Interfaces
{
    public interface ISettings
    {
        [JsonIgnore]
        string Section { get; }
    }
}
