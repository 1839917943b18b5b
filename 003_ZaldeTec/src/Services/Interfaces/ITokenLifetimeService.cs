/*
 * Declares per-user last-action tracking and a call that blocks an access token when its user is
 * inactive.
 */
namespace ZaldeTec.Services.Interfaces;

public interface ITokenLifetimeService
{
	int InactivityTime { get; set; }
	int TokenLifeTime { get; set; }

	Task BlockTokenIfUserNotActiveAsync(string accessToken);

	void DropLastActionTime(string userId);

	void SetLastActionTime(string userId);
}
