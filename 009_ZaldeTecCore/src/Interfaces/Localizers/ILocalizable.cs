namespace ZaldeTec.Core.Interfaces.Localizers;

/// <summary>
/// Implementers return a lookup key rather than already localized text.
/// </summary>
public interface ILocalizable
{
    /// <summary>
    /// Ключ локализации
    /// </summary>
    public string LocalizationKey { get; }
}
