/*
 * Exposes the key used to look up localized text.
 */
namespace ZaldeTec.Core.Interfaces.Localizers;

public interface ILocalizable
{
    string LocalizationKey { get; }
}
