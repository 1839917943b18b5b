using ZaldeTec.UserAuth.Verifications.Enums;

namespace ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;

/// <summary>
/// Реализация паттерна стратегии, для выбора схемы аутентификации
/// </summary>
public interface IResponseAuthChangerSelectionStrategy
{
    /// <summary>
    /// Returns the response changer that matches the given scheme.
    /// </summary>
    IResponseAuthChanger GetResponseHeaderAuthChanger(AuthenticationScheme scheme);
}
