/*
 * Picks the IResponseAuthChanger that writes the 401 challenge for a given authentication scheme.
 * Every registered changer arrives in one injected sequence, and the match is made by concrete
 * type: Negotiate yields the NegotiateResponseAuthChanger instance and Bearer the
 * BearerResponseAuthChanger one.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.UserAuth.Verifications.Enums;

namespace ZaldeTec.UserAuth.ResponseAuthChanger.SelectionStrategy;

public sealed class ResponseAuthChangerSelectionStrategy : IResponseAuthChangerSelectionStrategy
{
    private readonly IEnumerable<IResponseAuthChanger> _responseHeaderAuthChangers;
    private readonly IStringLocalizer<TokenMemoryKey> _localizer;

    public ResponseAuthChangerSelectionStrategy(
        IEnumerable<IResponseAuthChanger> responseHeaderAuthChangers,
        IStringLocalizer<TokenMemoryKey> localizer)
    {
        _responseHeaderAuthChangers = responseHeaderAuthChangers;
        _localizer = localizer;
    }

    /// <summary>
    /// If no changer of the needed type was registered, FirstOrDefault gives null and the caller
    /// receives it; any other scheme value throws with a localized message.
    /// </summary>
    public IResponseAuthChanger GetResponseHeaderAuthChanger(AuthenticationScheme scheme) =>
        scheme switch
        {
            AuthenticationScheme.Negotiate => _responseHeaderAuthChangers.FirstOrDefault(m => m is NegotiateResponseAuthChanger)!,
            AuthenticationScheme.Bearer => _responseHeaderAuthChangers.FirstOrDefault(m => m is BearerResponseAuthChanger)!,
            _ => throw new UnknownAuthenticationSchemeException(_localizer["UnknownAuthenticationScheme"])
        };
}
