/*
 * Copies token lifetime settings into the token lifetime service. Each call reads both values as
 * ints and overwrites the service's inactivity time and token lifetime.
 */
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Mediators;

public sealed class SettingsMediator : ISettingsMediator
{
    private readonly ITokenLifetimeService _tokenLifetimeService;

    public SettingsMediator(
        ITokenLifetimeService tokenLifetimeService)
    {
        _tokenLifetimeService = tokenLifetimeService;
    }

    public void Notify(TokenLifetimeSettings settings)
    {
        _tokenLifetimeService.InactivityTime = settings.InactivityTime.GetValue<int>();
        _tokenLifetimeService.TokenLifeTime = settings.TokenLifeTime.GetValue<int>();

    }
}
