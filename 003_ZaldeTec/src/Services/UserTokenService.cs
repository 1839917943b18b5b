/*
 * Keeps each user's issued access and refresh token pairs in the database through EF Core, and
 * answers whether a given token or user still has an unblocked one. Adding a token first blocks
 * all of the user's unblocked tokens, so the new pair supersedes earlier ones. A token counts as
 * active only while IsBlocked is false. Cleanup deletes old or blocked rows in bulk. A separate
 * step removes scheduled Hangfire jobs whose target method has the name held in the constant, and
 * blocks the tokens of the user passed to each removed job.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.PostgreSql;
using Hangfire.Storage.Monitoring;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public sealed partial class UserTokenService : IUserTokenService {
    /// <summary>
    /// Compared with the target method name of every scheduled Hangfire job in
    /// ClearScheduledJobsWithExpiredTokensAsync.
    /// </summary>
    private const string TOKEN_EXPIRED_METHOD_NAME = "AddSecurityAuditWhenRefreshTokenExpired";
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly ILogger<UserTokenService> _logger;

    public UserTokenService (ZaldeTecDatabaseContext dbContext, ILogger<UserTokenService> logger) {
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task AddNewUserTokenAsync (string userId, string accessToken, string refreshToken,
                                            AuthenticationType authenticationType,
                                            CancellationToken cancellationToken = default) {
        // ExecuteUpdateAsync runs its UPDATE immediately and outside the SaveChangesAsync below,
        // so the older tokens stay blocked even if saving the new row then fails.
        await BlockActiveTokensAsync(userId, cancellationToken);
        var et = new UserToken {
            UserId = userId,
            EntryDate = DateTime.UtcNow,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            AuthenticationType = authenticationType
        };
        _dbContext.Add(et);
        try {
            await _dbContext.SaveChangesAsync(cancellationToken);
        } catch (DbUpdateException e) {
            // SqlState 23505 is PostgreSQL's unique_violation code, so a duplicate token row is
            // only logged. A DbUpdateException whose inner exception is not a PostgresException is
            // rethrown.
            if (e.InnerException is PostgresException pe) {
                if (pe.SqlState == "23505")
                    _logger.LogInformation("Current access token is already saved");
            } else {
                throw;
            }
        }
    }

    public async Task ClearUserTokensAsync (CancellationToken cancellationToken = default) {
        // Rows older than 30 days are removed whether blocked or not. For example, a token entered
        // 31 days before the job runs is deleted, and one entered 29 days before is kept unless it
        // is blocked.
        var dateThreshold = DateTime.UtcNow.AddDays(-30);
        var removed = await _dbContext.EvvivioUserTokens
                                      .Where(w => w.EntryDate < dateThreshold|| w.IsBlocked)
                                      .ExecuteDeleteAsync(cancellationToken);
        _logger.LogInformation("UsersService.ClearUserTokensAsync job: Removed {I} old and blocked tokens", removed);
    }

    /// <summary>
    /// Marks every unblocked token of the user as blocked, so none of them is active afterwards.
    /// </summary>
    public async Task BlockActiveTokensAsync (string userId, CancellationToken cancellationToken = default) {
        // This issues one UPDATE statement without loading rows, so entities already tracked by
        // this context keep their old IsBlocked value.
        await _dbContext.EvvivioUserTokens
                        .Where(w => w.UserId == userId && !w.IsBlocked)
                        .ExecuteUpdateAsync(s => s.SetProperty(w => w.IsBlocked, true), cancellationToken);
    }

    /// <summary>
    /// Ignores the authentication type; the overload below also filters by it.
    /// </summary>
    public Task<bool> HasActiveTokensAsync (string userId, CancellationToken cancellationToken = default) =>
        _dbContext.EvvivioUserTokens.AnyAsync(w => w.UserId == userId && !w.IsBlocked, cancellationToken);

    public async Task ClearScheduledJobsWithExpiredTokensAsync (CancellationToken cancellationToken = default) {
        // Reads from the global JobStorage.Current, so Hangfire storage must be configured before
        // this runs; a count of int.MaxValue fetches every scheduled job in one page.
        var scheduledJobs = JobStorage.Current
                                      .GetMonitoringApi()
                                      .ScheduledJobs(0, int.MaxValue)
                                      .Where(x => x.Value.Job is not null);
        foreach (var job in scheduledJobs.Where(job => job.Value?.Job?.Method?.Name == TOKEN_EXPIRED_METHOD_NAME)) {
            BackgroundJob.Delete(job.Key);
            // The job is deleted even when its first argument is not a ZaldeTecUser; in that case no
            // tokens are blocked.
            if (job.Value.Job.Args[0] is ZaldeTecUser user)
                await BlockActiveTokensAsync(user.Id, cancellationToken);
        }
    }

    public async Task<bool> IsRefreshTokenBlockedAsync (string refreshToken, CancellationToken cancellationToken = default) {
        var item = await _dbContext.EvvivioUserTokens.AsNoTracking()
                                   .FirstOrDefaultAsync(x => x.RefreshToken == refreshToken, cancellationToken);
        // A refresh token with no stored row is reported as blocked, the same as one that exists
        // and is blocked.
        return item is null || item.IsBlocked;
    }

    public Task<bool> HasActiveTokensAsync (string userId, AuthenticationType authenticationType,
                                            CancellationToken cancellationToken) =>
        _dbContext.EvvivioUserTokens
                  .AnyAsync(ut => !ut.IsBlocked && ut.AuthenticationType == authenticationType
                               && userId == ut.UserId, cancellationToken);

    public Task<bool> HasActiveTokensByAccessTokenAsync (string accessToken, CancellationToken cancellationToken) =>
        _dbContext.EvvivioUserTokens.AnyAsync(ut => ut.AccessToken == accessToken && !ut.IsBlocked, cancellationToken);

    /// <summary>
    /// Matches only when the token is unblocked and was issued with the given authentication type.
    /// </summary>
    public Task<bool> HasActiveTokensByAccessTokenAsync (string accessToken, AuthenticationType authenticationType,
                                                         CancellationToken cancellationToken) =>
        _dbContext.EvvivioUserTokens
                  .AnyAsync(ut => ut.AccessToken == accessToken
                               && !ut.IsBlocked
                               && ut.AuthenticationType == authenticationType, cancellationToken);

    public async Task<IOperationResult<UserToken>> GetUserTokenByRefreshToken (string refreshToken,
                                                                               CancellationToken cancellationToken = default) {
        var userToken = await _dbContext.EvvivioUserTokens.AsNoTracking()
                                        .FirstOrDefaultAsync(x => x.RefreshToken == refreshToken, cancellationToken);
        // Callers receive a NotFound result instead of null when no row has this refresh token;
        // the returned entity is untracked.
        return userToken is null ? OperationResult.NotFound<UserToken>() : OperationResult.Success(userToken);
    }
}
