/*
 * Reconciles the stored access relationships of a given set of users with every enabled custom
 * security rule that has resource filters. For each such rule, it asks the users service which
 * user ids match the rule's user filter. It then adds accesses for matching users who lack one,
 * and marks for deletion the accesses of users who no longer match. Additions and removals build
 * up in the shared db context and are written in one save at the end when requested.
 */
using ZaldeTec.Database.Models.Enums;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Infrastructure;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services
{
    public partial class SecurityRuleService : ISecurityRuleService
    {
        #region Async

        /// <summary>
        /// Обновление доступов по правилам для пользователей, которые попали в фильтр правила
        /// </summary>
        /// <param name="userIds">Список Id пользователей, которые нужно обновить доступы</param>
        /// <param name="saveOption">Надо ли сохранить изменения в БД</param>
        public async Task<List<AccessRelationship>> UpdateAccessesByUpdateUsersAsync(IEnumerable<string> userIds, SaveOption saveOption)
        {
            // Collects only the added accesses; removals are not reported in the returned list.
            var result = new List<AccessRelationship>();

            try
            {
                // Получить доступы в разрезе пользователей
                var allUsersAccesses = await _dbContext.AccessRelationships
                    .Where(x => userIds.Contains(x.UserId))
                    .GroupBy(x => x.UserId)
                    .ToDictionaryAsync(g => g.Key,
                        g => g.Select(a => a.SecurityRuleId).ToList()).ConfigureAwait(false);

                // Получить все активные custom правила с условиями доступа
                var securityRules = await _dbContext.SecurityRules
                    .AsNoTracking()
                    .Where(x => x.Enable == true && 
                                x.SecurityRuleType == SecurityRuleType.Custom && 
                                x.ResourceFilter.Count > 0).ToArrayAsync().ConfigureAwait(false);

                // The per-user map is read once before the loop, so every rule is checked against
                // the accesses as they stood at the start. Example: user A matches rule R and has
                // no rows, so GetValueOrDefault yields null, null != true holds, and A is added.
                foreach (var rule in securityRules)
                {
                    // Получить список userId для правила
                    var zaldeTecUsersIds = await _usersService.GetUserIds(rule.UserFilter).ConfigureAwait(false);

                    // Userid которые попали в фильтр текущего правила
                    // Отсекаем userid, у которых уже есть доступ по этому правилу
                    var userIdsFildered = userIds.Where(userId => zaldeTecUsersIds.Contains(userId) &&
                                                                  allUsersAccesses.GetValueOrDefault(userId)
                                                                      ?.Contains(rule.Id) != true).ToHashSet();

                    // Список userid с ненужными доступами по правилу
                    var usersIdsWithUnnecessaryRules = userIds.Where(userId =>
                            allUsersAccesses.ContainsKey(userId) && allUsersAccesses[userId].Contains(rule.Id) &&
                            !zaldeTecUsersIds.Contains(userId))
                        .ToList();

                    if (userIdsFildered.Any())
                    {
                        // NotSave keeps the additions pending in the context, so they are saved
                        // together with the removals at the end.
                        var addedAccesses = await AddAccesses(rule, userIdsFildered, SaveOption.NotSave).ConfigureAwait(false);
                        result.AddRange(addedAccesses);
                        
                        _logger.LogInformation($"[UpdateAccessesByUpdateUsersAsync] Добавлено {addedAccesses.Count()} доступов по правилу {rule.Name}; Id: {rule.Id}");
                    }

                    if (usersIdsWithUnnecessaryRules.Any())
                    {
                        // Удаление доступов для пользователей
                        var sql = _dbContext.AccessRelationships.Where(x =>
                            usersIdsWithUnnecessaryRules.Contains(x.UserId) && x.SecurityRuleId == rule.Id);

                        // RemoveRange runs the query and marks the loaded rows as deleted; the
                        // database changes only at SaveChangesAsync.
                        _dbContext.RemoveRange(sql);

                        // Nothing has been saved yet, so this count queries the matching rows that
                        // are still in the database.
                        var removedCount = await sql.CountAsync().ConfigureAwait(false);
                        _logger.LogInformation($"[UpdateAccessesByUpdateUsersAsync] Удалено {removedCount} доступов по правилу {rule.Name}; Id: {rule.Id}");
                    }
                }

                // With NotSave, the caller must save the context itself, or the pending additions
                // and removals are not written.
                if (saveOption == SaveOption.Save)
                    await _dbContext.SaveChangesAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, and the accesses added before the error are
                // still returned.
                _logger.LogError(e, "Ошибка при обновлении доступов");
            }

            return result;
        }
        #endregion
    }
}
