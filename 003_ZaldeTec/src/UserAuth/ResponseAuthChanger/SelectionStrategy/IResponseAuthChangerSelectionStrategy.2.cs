/*
 * Picks the response auth changer that matches the given authentication scheme.
 */
using ZaldeTec.UserAuth.Verifications.Enums;

namespace ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;

public interface IResponseAuthChangerSelectionStrategy
{
    IResponseAuthChanger GetResponseHeaderAuthChanger(AuthenticationScheme scheme);
}
