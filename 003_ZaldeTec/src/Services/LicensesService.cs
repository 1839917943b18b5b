/*
 * Manages the pool of license records: it decodes and validates uploaded license files, stores
 * them, hands free licenses to users, takes them back and reports usage. Uploads flow through
 * UploadLicenseAsync into single-file or zip processing, and both end in GetLicenseFromBase64,
 * which builds a UserLicense or a PluginLicense from the validator's result. Zips with more than
 * 100 entries hand the remainder to a background job that reports progress through a shared
 * memory-cache entry. Allocation, collection and periodic revalidation move UserLicenseReference
 * rows between licenses, write an activation-history record for each change and clear the user's
 * cached access data afterwards. Free-license lookups re-check every candidate with the validator
 * and its stored hash, and page further through the database until enough valid ones are found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.LicenseDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.License;
using QLicenseCore;
using QLicenseCore.Entities;
using QLicenseCore.Entities.Impl;
using LicenseStatus = QLicenseCore.LicenseStatus;
using LicenseInfo = QLicenseCore.LicenseInfo;
using UserLicense = ZaldeTec.Database.Entities.Licenses.UserLicense;
using PluginLicense = ZaldeTec.Database.Entities.Licenses.PluginLicense;
using ILicense = QLicenseCore.ILicense;

namespace ZaldeTec.Services;

public class LicensesService : ILicensesService
{
    /// <summary>
    /// Seven days expressed in hours (7 × 24); CheckLicenseExpiration uses it as the look-ahead
    /// window for licenses about to end.
    /// </summary>
    private const int HOURS_PER_WEEK = 168;

    private readonly ZaldeTecDatabaseContext _db;
    private readonly IUsersService _usersService;
    private readonly IAuditService _auditService;
    private readonly UserManager<ZaldeTecUser> _userManager;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IStringLocalizer<UserLicensesApiController> _localizer;
    private readonly ILogger<LicensesService> _logger;
    private readonly IBackgroundProcessing _backgroundProcessing;
    private readonly ILicenseValidator _licenseValidator;
    private readonly IMemoryCache _memoryCache;
    private readonly ICachedCurrentScopeUserInfo _currentScopeUserInfo;
    private readonly ISecurityRuleCacheService _securityRuleCacheService;
    /// <summary>
    /// Static, so it is shared by every instance in the process: LicenseAllocationToUsersList holds
    /// it around its whole read-assign-save sequence, so two allocations never pick the same free
    /// licenses from their untracked reads at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Semaphore = new(1, 1);
    /// <summary>
    /// Static lock guarding the per-type counters on LicenseUploadResult, which Parallel.ForEach
    /// workers in the batch upload increment concurrently.
    /// </summary>
    private static readonly object _licenseCounterLock = new();

    public LicensesService(ZaldeTecDatabaseContext db, IUsersService usersService, IAuditService auditService,
        UserManager<ZaldeTecUser> userManager, ILogger<LicensesService> logger,
        IAdminAccessRelationshipsService accessService, IStringLocalizer<UserLicensesApiController> localizer,
        IBackgroundProcessing backgroundProcessing, ILicenseValidator licenseValidator, IMemoryCache memoryCache,
        ICachedCurrentScopeUserInfo currentScopeUserInfo, ISecurityRuleCacheService securityRuleCacheService)
    {
        _db = db;
        _usersService = usersService;
        _auditService = auditService;
        _accessService = accessService;
        _localizer = localizer;
        _userManager = userManager;
        _logger = logger;
        _backgroundProcessing = backgroundProcessing;
        _licenseValidator = licenseValidator;
        _memoryCache = memoryCache;
        _currentScopeUserInfo = currentScopeUserInfo;
        _securityRuleCacheService = securityRuleCacheService;
    }

    /// <summary>
    /// Returns an array of non-sharable licenses without the "FOR UPDATE" queries.
    /// </summary>
    public async Task<List<UserLicense>> GetFreeUserLicensesByTypeAsync(BILicenseTypes type, int limit,
        CancellationToken cToken = default)
    {
        // Starts with the requested type; the branches below widen it so Analyst and ProAnalyst
        // requests can each be served by the other type.
        var filterLicenseTypes = new List<BILicenseTypes>()
        {
            type
        };
        
        // For an Analyst request ProAnalyst licenses also qualify; for a ProAnalyst request
        // Analyst licenses qualify. Every other type is matched only by itself.
        if (type == BILicenseTypes.Analyst)
        {
            // If the type of license requested is Analyst, then also return full-fledged ProAnalyst Licenses
            // for BL-1550 purpose.
            filterLicenseTypes.Add(BILicenseTypes.ProAnalyst);
        }
        else if (type == BILicenseTypes.ProAnalyst)
        {
            // If the type of license requested is ProAnalyst, then also return Analyst Licenses
            // for BL-1550 purpose.
            // In addition to above, we give preference to ProAnalyst Licenses over Analyst Licenses.
            // Hence, the rows fetched from database can have a mix of ProAnalyst and Analyst licenses.
            filterLicenseTypes.Add(BILicenseTypes.Analyst);
        }

        // A license is free when today lies within its start and end dates, it is not blocked (no
        // BlockedUntil or one already in the past) and no reference assigns it to a user. Sorting
        // on the boolean puts ProAnalyst rows first, so mixed Analyst/ProAnalyst results favour
        // ProAnalyst.
        var licensesBaseQuery =
            _db.UserLicenses.AsNoTracking()
                .Where(w => w.StartDate <= DateTime.UtcNow && w.EndDate >= DateTime.UtcNow
                    && filterLicenseTypes.Contains(w.LicenseType)
                    && (w.BlockedUntil == null || w.BlockedUntil < DateTime.UtcNow)

                    // Filter out any licenses that are already assigned to a user.
                    && w.UserLicenseReference == null)
            .OrderByDescending(o => o.LicenseType == BILicenseTypes.ProAnalyst);

        // The unpaged query is kept separately so the top-up loop below can apply its own Skip and
        // Take to the same filter and order.
        IQueryable<UserLicense> query = licensesBaseQuery;
        // A limit of zero or less means no paging: every free row is read and validated.
        if (limit > 0)
        {
            query = query.Take(limit);
        }

        var licenses = await query.ToListAsync(cToken);
        // Rows passing the SQL filter can still fail the validator or the hash check, so the
        // result can be shorter than the limit.
        var validLicenses = await GetValidDatabaseLicensesAsync(licenses, cToken);

        // Example with limit 5: the first read returns 5 rows and 2 are valid, so 5 rows are
        // skipped and 3 requested; if 1 of those is valid, valid becomes 3, skip becomes 8 and
        // take becomes 2; this repeats until 5 are valid or a read returns nothing.
        if (limit > 0 && validLicenses.Count < limit)
        {
            // In this scenario we probably encountered the unfortunate situation where there were more
            // invalid licenses than valid ones.
            // Because we can only fetch a fixed-sized array of licenses using the SQL "TAKE" keyword, the
            // following code block attempts to create a loop with incremental "SKIP"s and "TAKE"s until we
            // can find enough valid licenses or zero licenses left in the database.

            var skippedRecordsCount = limit;
            // Only the shortfall is requested each round, so valid licenses are never fetched past
            // the limit.
            var takenRecordsCount = limit - validLicenses.Count;
            while (validLicenses.Count < limit)
            {
                // The offset counts every row already read, valid or not, so the same row is never
                // fetched twice within one call.
                licenses = await licensesBaseQuery.Skip(skippedRecordsCount).Take(takenRecordsCount)
                    .ToListAsync(cToken);
                // No rows left means the database cannot supply the missing licenses; the caller
                // gets fewer than it asked for.
                if (licenses.Count == 0)
                {
                    break;
                }

                var validTemp = await GetValidDatabaseLicensesAsync(licenses, cToken);
                validLicenses.AddRange(validTemp);
                // The offset grows by rows read and the take shrinks by the valid ones found,
                // which keeps valid count plus take equal to the limit.
                skippedRecordsCount += licenses.Count;
                takenRecordsCount -= validTemp.Count;
            }
        }

        return validLicenses;
    }

    /// <summary>
    /// Returns an array of non-sharable licenses. The method also implements the "FOR UPDATE SKIP LOCKED" query
    /// functionality. The function should be called within the transaction context in order to work correctly.
    /// </summary>
    public async Task<IEnumerable<UserLicense>> GetFreeUserLicensesByTypeWithLockAsync(BILicenseTypes type, int limit,
        CancellationToken cToken = default)
    {
        // Both Analyst and ProAnalyst requests search both types here; the ProAnalyst preference
        // is applied by the ORDER BY in the raw query. Values are cast to int because they are
        // written into the SQL text.
        var filterLicenseTypes = type switch
        {
            BILicenseTypes.Analyst or BILicenseTypes.ProAnalyst => new[] { (int)BILicenseTypes.Analyst, (int)BILicenseTypes.ProAnalyst },
            _ => new[] { (int)type },
        };

        // A limit of zero or less leaves out the LIMIT clause, so every matching row is locked and
        // read.
        var licenses = await BuildFreeUserLicensesQuery(filterLicenseTypes, limit > 0 ? limit : null).ToListAsync(cToken);
        var validLicenses = await GetValidDatabaseLicensesAsync(licenses, cToken);

        // Same top-up scheme as the untracked variant, but each round issues a new locking query,
        // so rows read in earlier rounds stay locked for the rest of the transaction.
        if (limit > 0 && validLicenses.Count < limit)
        {
            // In this scenario we probably encountered the unfortunate situation where there were more
            // invalid licenses than valid ones.
            // Because we can only fetch a fixed-sized array of licenses using FOR UPDATE query, the
            // following code block attempts to create a loop with incremental "OFFSET"s and "LIMIT"s until we
            // can find enough valid licenses or zero licenses left in the database.

            var skippedRecordsCount = limit;
            var takenRecordsCount = limit - validLicenses.Count;
            while (validLicenses.Count < limit)
            {
                // Each round passes the shortfall as LIMIT and the rows already read as OFFSET.
                // Example: limit 4, first round yields 1 valid of 4, so the next query is OFFSET 4
                // LIMIT 3.
                licenses = await BuildFreeUserLicensesQuery(filterLicenseTypes, takenRecordsCount, skippedRecordsCount)
                    .ToListAsync(cToken);

                if (licenses.Count == 0)
                {
                    break;
                }

                // Despite its name this holds the licenses that passed validation; they are
                // appended and the next request shrinks by their count.
                var invalidTemp = await GetValidDatabaseLicensesAsync(licenses, cToken);
                validLicenses.AddRange(invalidTemp);
                skippedRecordsCount += licenses.Count;
                takenRecordsCount -= invalidTemp.Count;
            }
        }

        return validLicenses.ToArray();
    }

    /// <summary>
    /// Build a PSQL query to fetch free user licenses from the database.
    /// </summary>
    /// <param name="filterLicenseTypes">The license types to fetch from the database.</param>
    /// <param name="limit">Number of records to fetch from the database.</param>
    /// <param name="offset">Number of records to skip from the database.</param>
    /// <returns>A queryable object of UserLicense.</returns>
    private IQueryable<UserLicense> BuildFreeUserLicensesQuery(IEnumerable<int> filterLicenseTypes,
        int? limit = null, int? offset = null)
    {
        // Interpolates only integer enum values and the integer offset and limit, so the text
        // stays a fixed shape. ORDER BY CASE sorts ProAnalyst (1) before every other type (2). FOR
        // UPDATE SKIP LOCKED is PostgreSQL row locking: rows locked by another open transaction
        // are left out, and rows returned stay locked until this transaction ends.
        var sqlQuery = $"""
            SELECT UL.*
            FROM "UserLicenses" UL
            WHERE NOT EXISTS (
                SELECT 1
                FROM public."UserLicenseReferences" ULR
                WHERE ULR."UserLicenseId" = UL."Id"
            )
              AND "StartDate" <= (CURRENT_TIMESTAMP AT TIME ZONE 'UTC')
              AND "EndDate"   >= (CURRENT_TIMESTAMP AT TIME ZONE 'UTC')
              AND ("BlockedUntil" IS NULL OR "BlockedUntil" < (CURRENT_TIMESTAMP AT TIME ZONE 'UTC'))
              AND "LicenseType" = ANY(ARRAY[{string.Join(',', filterLicenseTypes)}])
            ORDER BY CASE WHEN "LicenseType" = {(int)BILicenseTypes.ProAnalyst} THEN 1 ELSE 2 END
            {(offset.HasValue ? $"OFFSET {offset.Value}" : "")}
            {(limit.HasValue ? $"LIMIT {limit.Value}" : "")}
            FOR UPDATE SKIP LOCKED
            """;
        // FromSqlRaw maps the full UserLicenses column set from SELECT UL.*; AsNoTracking keeps
        // the returned entities out of the change tracker, the row locks still apply.
        return _db.UserLicenses.FromSqlRaw(sqlQuery).AsNoTracking();
    }

    /// <summary>
    /// Fetches non-sharable licenses and validates the license file for each license.
    /// </summary>
    /// <param name="licenses">Collection of non-sharable licenses.</param>
    /// <param name="cToken">A cancellation token to cancel the running operation.</param>
    /// <returns>A list of valid licenses.</returns>
    private async Task<List<UserLicense>> GetValidDatabaseLicensesAsync(List<UserLicense> licenses,
        CancellationToken cToken = default)
    {
        var validLicenses = new List<UserLicense>();
        // The first BILicenseConfigs row is passed to every validation call; FirstAsync throws
        // when the table is empty, so none of the lookups work without that configuration row.
        var masterLicenseUidRecord = await _db.BILicenseConfigs.FirstAsync(cToken);

        foreach (var record in licenses)
        {
            // Checked per record because validation is synchronous and a long list could otherwise
            // ignore cancellation until the end.
            cToken.ThrowIfCancellationRequested();

            var licenseResult = _licenseValidator.ValidateLicense(record.LicenseFile, masterLicenseUidRecord);

            if (licenseResult.Status == LicenseStatus.Valid)
            {
                validLicenses.Add(record);
            }
        }

        // A second filter after validation: a license is kept only if the base64 MD5 of its
        // decoded file still equals the hash stored at upload time.
        validLicenses = validLicenses.Where(CheckRobotLicenseHash).ToList();

        return validLicenses;
    }

    /// <summary>
    /// Requests one license so the paging loop keeps searching until one valid license is found or
    /// the rows run out. The ProAnalyst-first ordering is repeated on the in-memory list.
    /// </summary>
    public async Task<UserLicense?> GetFreeUserLicenseAsync(BILicenseTypes type, CancellationToken cToken = default)
    {
        var freeLicenses = await GetFreeUserLicensesByTypeAsync(type, 1, cToken);
        return freeLicenses.OrderByDescending(o => o.LicenseType == BILicenseTypes.ProAnalyst).FirstOrDefault();
    }

    /// <summary>
    /// Locking variant used inside a transaction; the ProAnalyst preference already comes from the
    /// SQL ORDER BY.
    /// </summary>
    public async Task<UserLicense?> GetFreeUserLicenseWithLockAsync(BILicenseTypes type,
        CancellationToken cToken = default)
    {
        var freeLicenses = await GetFreeUserLicensesByTypeWithLockAsync(type, 1, cToken);
        return freeLicenses.FirstOrDefault();
    }

    /// <summary>
    /// Recomputes the hash exactly as GetLicenseFromBase64 stores it: base64 decode the file text,
    /// MD5 the bytes, base64 encode the digest. Convert.FromBase64String throws on a file that is
    /// not valid base64.
    /// </summary>
    private bool CheckRobotLicenseHash(UserLicense userLicense)
    {
        var fileHash = Convert.ToBase64String(MD5.HashData(Convert.FromBase64String(userLicense.LicenseFile)));

        return string.Equals(fileHash, userLicense.LicenseHash);
    }

    /// <summary>
    /// Periodic revalidation: re-runs the validator on every plugin and user license currently
    /// marked Valid, stores the new status, and moves users whose license stopped being valid onto
    /// free licenses of the same type.
    /// </summary>
    public async Task CheckUserLicensesValidity(CancellationToken cToken = new CancellationToken())
    {
        try
        {
             // Fetched once and reused for every license in both loops.
             ZaldeTec.Database.Entities.BILicenseConfig masterLicenseUidRecord = await _db.BILicenseConfigs.FirstAsync(cToken);

             // Only licenses currently marked Valid are rechecked; a license that has already
             // become invalid is never reconsidered here.
             var plugins = await _db.PluginLicenses.Where(w => (int)w.LicenseStatus == (int)LicenseStatus.Valid).ToArrayAsync(cToken);
             foreach (ZaldeTec.Database.Entities.Licenses.PluginLicense record in plugins)
             {
                 cToken.ThrowIfCancellationRequested();
                 LicenseInfo licenseResult = _licenseValidator.ValidateLicense(record.LicenseFile, masterLicenseUidRecord);
                 // The stored status is overwritten with whatever the validator returns, and the
                 // type is refreshed from the decoded entity when there is one.
                 record.LicenseStatus = licenseResult.Status;
                 if (licenseResult.Entity != null)
                 {
                     record.LicenseType = ((BIUserLicense)licenseResult.Entity).BILicenseType;
                 }

                 _db.Update(record);
             }

            // Includes the reference so the loop can tell which invalid licenses are assigned to a
            // user and need a replacement.
            var userLicenses = await _db.UserLicenses.Where(w => (int)w.LicenseStatus == (int)LicenseStatus.Valid).Include(x => x.UserLicenseReference)
                .ToArrayAsync(cToken);
            var replacedLicenses = new List<ZaldeTec.Database.Entities.Licenses.UserLicense>();
            
            foreach (var userRecord in userLicenses)
            {
                cToken.ThrowIfCancellationRequested();
                LicenseInfo licenseResult = _licenseValidator.ValidateLicense(userRecord.LicenseFile, masterLicenseUidRecord);
                userRecord.LicenseStatus = licenseResult.Status;
                if (licenseResult.Entity != null)
                {
                    userRecord.SpecialGraphEnabled = ((BIUserLicense)licenseResult.Entity).SpecialGraphEnabled;
                    userRecord.LicenseType = ((BIUserLicense)licenseResult.Entity).BILicenseType;
                }

                _db.Update(userRecord);
                
                // Only assigned licenses that are now invalid are collected; unassigned invalid
                // ones just get their new status.
                if (licenseResult.Status != LicenseStatus.Valid && userRecord.UserLicenseReference != null)
                {
                    replacedLicenses.Add(userRecord);
                }
            }

            IEnumerable<UserLicenseReference> replacedLicenseRelationships =
                replacedLicenses.Select(s => s.UserLicenseReference);
            // User ids of everyone whose license must be replaced; used to load users, roles and
            // admin-page rights in bulk.
            var userIds = replacedLicenseRelationships.Select(s => s.UserId).ToArray();
            var users = await _userManager.Users
                .Where(w => userIds.Contains(w.Id))
                .ToArrayAsync(cToken);

            var userRoles = await _usersService.GetUserRolesDictionaryByUserIdsAsync(userIds, cToken);

            // Users with an enabled admin security rule granting Read access; it feeds the
            // secondary sort key below.
            var usersWithReadPermissionsToAdminPages = _db.AdminAccessRelationships
                .Where(x => x.AdminSecurityRule.Enable
                            && x.AllowOperation == AllowOperationType.Read
                            && users.Select(y => y.Id).Contains(x.UserId))
                .Select(x => x.UserId);

            // Allocation order: users holding the Admin role first, then users with read access to
            // admin pages, then everyone else. Order matters because replacement stops at the
            // first type with no free license left. The role lookup indexes the dictionary by
            // every loaded user id.
            var userIdAllocationOrder = users.OrderByDescending(x => userRoles[x.Id].Contains("Admin"))
                .ThenByDescending(x => usersWithReadPermissionsToAdminPages.Contains(x.Id))
                .Select(x => x.Id)
                .ToArray();

            // Array.IndexOf returns -1 for a reference whose user was not loaded, which places it
            // before all ranked users.
            replacedLicenseRelationships = replacedLicenseRelationships
                .OrderBy(o => Array.IndexOf(userIdAllocationOrder, o.UserId));

            // Each reference gets a replacement of its current license's type, taking
            // Analyst/ProAnalyst interchangeability from the untracked free-license search.
            foreach (var licRel in replacedLicenseRelationships)
            {
                var newLicense = await GetFreeUserLicenseAsync(licRel.UserLicense.LicenseType, cToken);
                // Stops at the first reference with no replacement; the remaining users keep their
                // invalid license until a later run.
                if (newLicense == null)
                {
                    break;
                }

                // Closes the latest activation entry for the old license before recording the new
                // one, so the history shows when the previous license stopped.
                var activationHistoryRecord = await _db.UserLicenseActivationHistoryRecords
                    .Where(w => w.UserId == licRel.UserId && w.UserLicenseId == licRel.UserLicenseId).OrderByDescending(o => o.ActivationDate).FirstOrDefaultAsync(cToken);
                if (activationHistoryRecord != null)
                {
                    activationHistoryRecord.EndDate = DateTime.UtcNow;
                    _db.Update(activationHistoryRecord);
                }
               
                _db.UserLicenseActivationHistoryRecords.Add(new UserLicenseActivationHistory()
                    {
                        ActivationDate = DateTime.UtcNow, UserId = licRel.UserId, UserLicenseId = newLicense.Id
                    });

                licRel.UserLicenseId = newLicense.Id;
                _db.Update(licRel);

                // Saved per replacement because the free-license search reads untracked rows from
                // the database; without this save the license just assigned would still look free
                // and could be given to the next user. The first save also writes the status
                // updates from the loops above.
                await _db.SaveChangesAsync(cToken);
            }

            // Persists the status updates when no replacement ran.
            await _db.SaveChangesAsync(cToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged at information level and rethrown so the background runner
            // sees the job as cancelled rather than failed.
            _logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {nameof(CheckUserLicensesValidity)}");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while executing method: {MethodName}", nameof(CheckUserLicensesValidity));
            throw;
        }
    }

    /// <summary>
    /// Counts over the given licenses with one shared timestamp. The categories can overlap: a
    /// blocked license is never counted as left but can also be counted as used. Example: an active
    /// free license, an assigned one and one blocked until tomorrow give left 1, used 1, blocked 1.
    /// </summary>
    public LicenseStatModel GetLicenseStat(IEnumerable<UserLicense> licenses)
    {
        var now = DateTime.UtcNow;
        // Left means usable right now: inside its date range, unassigned and not blocked.
        var qtyLeft = licenses.Count(c => c.StartDate <= now && c.EndDate >= now && c.UserLicenseReference == null &&
                                          (c.BlockedUntil == null || c.BlockedUntil < now));
        var qtyUsed = licenses.Count(c => c.UserLicenseReference != null);
        // Blocked only while BlockedUntil is still in the future or equal to now.
        var qtyBlocked = licenses.Count(c => c.BlockedUntil != null && c.BlockedUntil >= now);
        return new LicenseStatModel()
        {
            QtyLeft = qtyLeft,
            QtyUsed = qtyUsed,
            QtyBlocked = qtyBlocked
        };
    }

    /// <summary>
    /// Builds one usage row per license type and end date, adds placeholder rows for Base and
    /// Analyst when they have none, then applies count filters, ordering and paging in memory.
    /// </summary>
    public async Task<PagedList<LicenseUsageViewModel>> GetLicenseUsageByTypesAndEndDates(LicenseUsageRequest request,
        CancellationToken token = default)
    {
        var list = new List<LicenseUsageViewModel>();
        // The set of license types eligible for this report; the search text narrows it by type
        // name before the query.
        var typeNamesDictionary = LicenseTypeHelper.GetLicenseUsageTypes();

        if (!request.SearchText.IsNullOrEmpty())
        {
            typeNamesDictionary = LicenseTypeHelper.ApplySearchFilter(typeNamesDictionary, request.SearchText);
        }


        var requestFilter = request.Filters;
        // With no sort given the default is newest start date, then soonest end date, then type
        // name.
        var sort = request?.Sort.Length == 0
            ? new[]
            {
                new LicenseUsageViewModelOrdering() { StartDate = SortDirection.DESC },
                new LicenseUsageViewModelOrdering() { EndDate = SortDirection.ASC },
                new LicenseUsageViewModelOrdering() { Type = SortDirection.ASC }
            }
            : request?.Sort;
        var filter = new LicenseUsageFilter()
        {
            Type = requestFilter?.Type,
            StartDate = requestFilter?.StartDate,
            EndDate = requestFilter?.EndDate
        };
        // Only the type part of each sort entry reaches the database ordering; the full sort is
        // applied to the view models at the end.
        var orderings = sort?.Select(x => new LicenseUsageOrdering { Type = x.Type });

        // Loads all matching licenses with their references, then groups in memory first by type
        // and then by end date, so licenses of one type ending on the same date share a row.
        foreach (var group in (await _db.UserLicenses
                                .Include(i => i.UserLicenseReference)
                                .Where(x => typeNamesDictionary.Contains(x.LicenseType))
                                .ApplyFilter(filter)
                                .ApplyOrdering(orderings)
                                .ToListAsync(token))
                            .GroupBy(x => x.LicenseType)
                            .SelectMany(x => x.GroupBy(y => y.EndDate)))
        {
            // The row's start date is the latest start date among the licenses in the group.
            var startDate = group.Max(m => m.StartDate);

            var statModel = GetLicenseStat(group);
            // All licenses in a group share one type, so the first element's description names the
            // row.
            var licenseType = group.Select(x => x.LicenseType.GetEnumDescriptionOrName()).FirstOrDefault();
            var licenseUsageViewModeEl = new LicenseUsageViewModel()
            {
                Type = licenseType,
                StartDate = startDate,
                EndDate = group.Key,
                FreeLicensesCount = statModel.QtyLeft,
                UsedLicensesCount = statModel.QtyUsed,
                BlockedLicensesCount = statModel.QtyBlocked
            };
            list.Add(licenseUsageViewModeEl);
        }

        var emptyCollection = new List<LicenseUsageViewModel>();

        // A Base row with zero counts is added when the data produced no Base row, so the report
        // always lists that type unless the type filter excludes it.
        if (!list.Any(a => a.Type == BILicenseTypes.Base.GetEnumDescriptionOrName()))
        {
            emptyCollection.Add(new LicenseUsageViewModel
            {
                Type = BILicenseTypes.Base.GetEnumDescriptionOrName()
            });
        }

        if (!list.Any(a => a.Type == BILicenseTypes.Analyst.GetEnumDescriptionOrName()))
        {
            emptyCollection.Add(new LicenseUsageViewModel()
            {
                Type = BILicenseTypes.Analyst.GetEnumDescriptionOrName(),
            });
        }

        // Placeholder rows pass through the request's type filter only; the count filters below
        // are applied to every row together.
        if (!emptyCollection.IsNullOrEmpty())
        {
            var filteredEmptyTypes = new LicenseUsageViewModelFilter()
            {
                Type = requestFilter?.Type,
            };
            var emptyCollectionFiltered = emptyCollection.ApplyFilter(filteredEmptyTypes);
            list.AddRange(emptyCollectionFiltered);
        }

        var countFilter = new LicenseUsageViewModelFilter()
        {
            FreeLicensesCount = requestFilter?.FreeLicensesCount,
            UsedLicensesCount = requestFilter?.UsedLicensesCount,
            BlockedLicensesCount = requestFilter?.BlockedLicensesCount
        };

        // Count filters, ordering and paging run over the in-memory list, so placeholders are
        // sorted and paged together with real rows.
        return list.AsQueryable().ApplyFilter(countFilter).ApplyOrdering(sort).ToPagedList(request);
    }

    /// <summary>
    /// Turns one base64 license text into either an entity ready to save or an error. Valid CPM
    /// licenses become PluginLicense entities; every other valid type becomes a UserLicense;
    /// invalid input yields an ErrorLicense with no entity.
    /// </summary>
    private ValueTuple<ErrorLicense?, ILicense?> GetLicenseFromBase64(string licenseBase64String,
        ZaldeTec.Database.Entities.BILicenseConfig masterLicenseUidRecord)
    {
        LicenseInfo licenseResult = _licenseValidator.ValidateLicense(licenseBase64String, masterLicenseUidRecord);

        if (licenseResult.Status == LicenseStatus.Valid)
        {
            // The entity is cast to BIUserLicense for both outcomes and is expected to be present
            // when the status is Valid.
            var BIUserlicense = ((BIUserLicense)licenseResult.Entity!);

            if (BIUserlicense.BILicenseType == BILicenseTypes.CPM)
            {
                // Dates are converted to UTC before storage; the hash is the base64 MD5 of the
                // decoded file bytes that CheckRobotLicenseHash later recomputes.
                var pluginLicense = new ZaldeTec.Database.Entities.Licenses.PluginLicense()
                {
                    LicenseUID = BIUserlicense.ID,
                    LicenseFile = licenseBase64String,
                    StartDate = BIUserlicense.StartDate.ToUniversalTime(),
                    EndDate = BIUserlicense.StopDate.ToUniversalTime(),
                    LicenseHash = Convert.ToBase64String(MD5.HashData(Convert.FromBase64String(licenseBase64String))),
                    LicenseType = BIUserlicense.BILicenseType,
                    LicenseStatus = licenseResult.Status
                };

                return (null, pluginLicense);
            }
            else
            {
                // User licenses additionally carry the special-graph flag and start unnamed.
                var userLicense = new UserLicense()
                {
                    Name = null,
                    LicenseUID = BIUserlicense.ID,
                    LicenseFile = licenseBase64String,
                    StartDate = BIUserlicense.StartDate.ToUniversalTime(),
                    EndDate = BIUserlicense.StopDate.ToUniversalTime(),
                    SpecialGraphEnabled = BIUserlicense.SpecialGraphEnabled,
                    LicenseHash = Convert.ToBase64String(MD5.HashData(Convert.FromBase64String(licenseBase64String))),
                    LicenseType = BIUserlicense.BILicenseType,
                    LicenseStatus = licenseResult.Status
                };
                return (null, userLicense);
            }
        }

        // The error type comes from the validator message: any message containing "expired" is
        // reported as an expired license, everything else, including a null message, as invalid.
        var errorType = licenseResult.ValidationMsg?.Contains("expired") is true
            ? ErrorLicenseType.ExpiredLicense
            : ErrorLicenseType.InvalidLicense;

        var errorLicense = new ErrorLicense
        {
            LicenseId = licenseResult.Entity?.ID,
            Type = errorType
        };

        return (errorLicense, null);
    }

    /// <summary>
    /// Runs in a transaction so the locked free-license query holds its row until the reassignment
    /// is committed. Returns false when the user has no license reference or no replacement is
    /// free, true otherwise.
    /// </summary>
    public async Task<bool> CheckUserLicenseAsync(string userId)
    {
        await using var transaction = await _db.Database.BeginTransactionAsync();

        var userLicenseRelationship = await _db.UserLicenseReferences.Include(i => i.UserLicense)
            .FirstOrDefaultAsync(f => f.UserId == userId);

        if (userLicenseRelationship == null)
        {
            return false;
        }

        // A valid license needs no work; the method returns true without writing anything, and
        // disposing the transaction ends it uncommitted.
        if (userLicenseRelationship.UserLicense.LicenseStatus != LicenseStatus.Valid)
        {
            // Uses the locking variant so concurrent callers skip a row this transaction has
            // claimed.
            var newLicense = await GetFreeUserLicenseWithLockAsync(userLicenseRelationship.UserLicense.LicenseType);
            if (newLicense == null)
            {
                return false;
            }

            // Closes the most recent activation entry for the old license before the new
            // assignment is recorded.
            var activationHistoryRecord = await _db.UserLicenseActivationHistoryRecords
                .Where(w => w.UserId == userId && w.UserLicenseId == userLicenseRelationship.UserLicenseId)
                .OrderByDescending(o => o.ActivationDate)
                .FirstOrDefaultAsync();
            if (activationHistoryRecord != null)
            {
                activationHistoryRecord.EndDate = DateTime.UtcNow;
                _db.Update(activationHistoryRecord);
            }
            
            _db.UserLicenseActivationHistoryRecords.Add(new UserLicenseActivationHistory()
            {
                ActivationDate = DateTime.UtcNow, UserId = userId, UserLicenseId = newLicense.Id
            });
            userLicenseRelationship.UserLicenseId = newLicense.Id;
            _db.Update(userLicenseRelationship);
            // Saves inside the open transaction; the commit that follows releases the row lock
            // taken by the free-license query.
            await _db.SaveChangesAsync();

            await transaction.CommitAsync();

            return true;
        }
        return true;
    }

    /// <summary>
    /// Returns the earliest end date among licenses that are active now and end within the next 168
    /// hours, or null when none do. Example: run at noon Monday, a license ending at noon on the
    /// following Monday still counts.
    /// </summary>
    public async Task<DateTime?> CheckLicenseExpiration(CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        var nextLicense = await _db.UserLicenses
            .Where(w => w.StartDate <= now
                        && w.EndDate >= now
                        && w.EndDate <= now.AddHours(HOURS_PER_WEEK))
            .OrderBy(w => w.EndDate)
            .FirstOrDefaultAsync(cancellationToken);

        return nextLicense?.EndDate;
    }

    public async Task<LicenseStatViewModel> GetLicenseStatViewModel()
    {
        // Grouping is done in the query over the types the helper returns.
        var types = LicenseTypeHelper.GetAnalystAndProLicenseTypes();

        var data = await _db.UserLicenses
            .Include(i => i.UserLicenseReference)
            .Where(x => types.Contains(x.LicenseType))
            .GroupBy(x => x.LicenseType)
            .AsNoTracking()
            .ToListAsync();

        var result = new LicenseStatViewModel();
        foreach (var item in data)
        {
            var statModel = GetLicenseStat(item);
            var itemKey = item.Key;
            // Base statistics fill Base and Analyst statistics fill Pro; any other grouped type is
            // left out of the result.
            switch (itemKey)
            {
                case BILicenseTypes.Base:
                    result.Base = statModel;
                    break;
                case BILicenseTypes.Analyst:
                    result.Pro = statModel;
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Lists assigned licenses and blocked licenses with their latest activation data, then applies
    /// search, filters, a default order and the request's ordering before paging in the database.
    /// </summary>
    public async Task<PagedList<LicenseDetailsViewModel>> GetLicenseDetailsAsync(LicenseDetailsPageRequest request)
    {
        return await _db.UserLicenses
            .AsNoTracking()
            .Include(x => x.UserLicenseActivationHistories)
            .Include(r => r.UserLicenseReference)
            .ThenInclude(r => r.User)
            .Select(l => new LicenseDetailsViewModel
            {
                User = l.UserLicenseReference.User.UserName,
                LastLoginDate = l.UserLicenseReference.User.LastLoginDate,
                LicenseType = (int)l.LicenseType == (int)BILicenseTypes.Base
                    ? "Base"
                    : ((int)l.LicenseType == (int)BILicenseTypes.Analyst
                        ? "Pro"
                        : "NFR"),
                ActivateDate = l.UserLicenseActivationHistories.OrderByDescending(o =>
                    o.ActivationDate).FirstOrDefault() != null
                    ? l.UserLicenseActivationHistories.OrderByDescending(o => o.ActivationDate).FirstOrDefault()!
                        .ActivationDate
                    : null,
                EndDate = l.UserLicenseActivationHistories.OrderByDescending(o => o.ActivationDate)
                              .Select(o => o.EndDate).FirstOrDefault() ??
                          l.EndDate,
                BlockedTo = l.BlockedUntil > DateTime.UtcNow ? l.BlockedUntil : null
            })
            .Where(w => w.User != null || w.BlockedTo > DateTime.UtcNow)
            .ApplySearchFilter(request, true)
            .ApplyFilter(request)
            .OrderByDescending(x => x.ActivateDate ?? DateTime.MinValue)
            .ThenByDescending(x => x.EndDate ?? DateTime.MinValue)
            .ApplyOrdering(request)
            .ToPagedListAsync(request);
    }

    /// <summary>
    /// Upload gate: the result must contain at least one Pro license. ProLicensesCount counts every
    /// non-Base user license, so ProAnalyst and Analyst both satisfy it; CPM plugin licenses do
    /// not.
    /// </summary>
    public IOperationResult<LicenseUploadResult> ValidateLicenseFileHasProLicense(LicenseUploadResult result)
    {
        if (result.ProLicensesCount < 1)
        {
            return OperationResult.Error<LicenseUploadResult>(new SufficientLicenseFileException());
        }

        try
        {
            return OperationResult.Success(result);
        }
        catch (Exception exception)
        {
            return OperationResult.Error<LicenseUploadResult>(exception);
        }
    }

    /// <summary>
    /// Adds each non-null license with the untyped Add, so the runtime type decides whether it
    /// lands in UserLicenses or PluginLicenses, then writes all of them in one save. Cancellation
    /// returns Abort, any other exception Error.
    /// </summary>
    public async Task<IOperationResult> SaveUserLicensesAsync(IEnumerable<ILicense> licenses,
        CancellationToken cToken = default)
    {
        try
        {
            foreach (var license in licenses)
            {
                if (license != null)
                    _db.Add(license);
            }

            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (OperationCanceledException ex)
        {
            return OperationResult.Abort(ex);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Same pattern as SaveUserLicensesAsync but for plugin licenses only.
    /// </summary>
    public async Task<IOperationResult> SavePluginLicensesAsync(IEnumerable<PluginLicense> pluginLicenses, CancellationToken cToken = default)
    {
        try
        {
            foreach (var license in pluginLicenses)
            {
                if (license != null)
                    _db.PluginLicenses.Add(license);
            }

            await _db.SaveChangesAsync(cToken);
            return OperationResult.Success();
        }
        catch (OperationCanceledException ex)
        {
            return OperationResult.Abort(ex);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Gives the admin user a free Analyst or ProAnalyst license. The query filters only by type,
    /// Valid status and missing reference, and takes whichever matching row the database returns
    /// first.
    /// </summary>
    public async Task<IOperationResult> SetAdminLicense()
    {
        try
        {
            var adminUser = await _usersService.GetAdminUser();

            var freeAdminLicense =
                await _db.UserLicenses.FirstOrDefaultAsync(f =>
                    (f.LicenseType == BILicenseTypes.Analyst || f.LicenseType == BILicenseTypes.ProAnalyst) &&
                    f.LicenseStatus == LicenseStatus.Valid && f.UserLicenseReference == null);

            // No matching free license returns an error result instead of throwing.
            if (freeAdminLicense == null)
            {
                return OperationResult.Error(new SufficientLicenseFileException());
            }

            var previousAdminLicenseRelationship =
                await _db.UserLicenseReferences.FirstOrDefaultAsync(f => f.UserId == adminUser.Id);

            // An existing reference is repointed to the new license after its open activation
            // entry is closed; otherwise a new reference is created. Either way a new activation
            // entry follows.
            if (previousAdminLicenseRelationship != null)
            {
                var activationHistoryRecord = await _db.UserLicenseActivationHistoryRecords
                    .Where(w => w.UserId == adminUser.Id && w.UserLicenseId == previousAdminLicenseRelationship.UserLicenseId)
                    .OrderByDescending(o => o.ActivationDate)
                    .FirstOrDefaultAsync();
                if (activationHistoryRecord != null)
                {
                    activationHistoryRecord.EndDate = DateTime.UtcNow;
                    _db.Update(activationHistoryRecord);
                }
                
                previousAdminLicenseRelationship.UserLicenseId = freeAdminLicense.Id;
                _db.Update(previousAdminLicenseRelationship);
            }
            else
            {
                _db.Add(new UserLicenseReference()
                {
                    UserId = adminUser.Id, UserLicenseId = freeAdminLicense.Id
                });
            }
            
            _db.Add(new UserLicenseActivationHistory()
            {
                ActivationDate = DateTime.UtcNow, UserId = adminUser.Id, UserLicenseId = freeAdminLicense.Id
            });

            await _db.SaveChangesAsync();

            // Cached access data is cleared after the save so the next request sees the new
            // license.
            await ClearUserAccessesCacheAsync(adminUser.Id);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// True only when licenses exist and there are at least as many as users. Example: 3 user ids
    /// and 2 licenses gives false; 0 licenses is false regardless of user count.
    /// </summary>
    private static bool ValidateAvailableLicensesCount(ICollection<string> usersId, List<UserLicense> availableLicenses)
    {
        return !availableLicenses.IsNullOrEmpty() && !(availableLicenses.Count < usersId.Count);
    }

    /// <summary>
    /// Allocate license and holder the license.
    /// </summary>
    /// <param name="licenseAllocation">Data about users who need licenses</param>
    /// <param name="licenseType">Type of requested license</param>
    /// <param name="licenseRuleId">Foreign key to license rule which will be issued licenses</param>
    /// <param name="usersRuleIds">Users id with foreign key to license rule</param>
    /// <param name="cToken">Token to cancel task</param>
    /// <returns>Users whose licenses could not be allocated</returns>
    public async Task<IOperationResult<ISet<string>>> LicenseAllocation(
        LicenseAllocationViewModel licenseAllocation,
        BILicenseTypes licenseType,
        int? licenseRuleId = null,
        Dictionary<string, int>? usersRuleIds = null,
        CancellationToken cToken = default)
    {
        // Deduplicates the requested user ids so a user listed twice is handled once.
        var usersId = licenseAllocation.Users
            .GroupBy(g => g)
            .Select(x => x.Key)
            .ToList();

        var usersWithLicenses =
            new Dictionary<string, UserLicense?>();

        // One query per user to find their current license. A user is queued when they have none
        // or their current type orders lower in the enum than the requested type; users already at
        // the same or a higher type are skipped.
        foreach (var user in usersId)
        {
            var reference = await _db
                .UserLicenseReferences
                .Include(i => i.UserLicense)
                .FirstOrDefaultAsync(x => x.UserId == user);
            // A reference with no positive license id counts as having no license.
            var license = reference?.UserLicenseId > 0
                ? reference.UserLicense
                : null;
            if (license == null || license.LicenseType < licenseType)
                usersWithLicenses.Add(user, license);
        }

        ISet<string> allocationErrors = new HashSet<string>();
        var usersToAllocate = usersWithLicenses.Keys;
        // Nobody needs a change, so success with an empty error set is returned without touching
        // the semaphore or the database.
        if (!usersToAllocate.Any())
        {
            return OperationResult.Success(allocationErrors);
        }

        var allocationResult = await LicenseAllocationToUsersList(usersToAllocate, licenseType,
            licenseRuleId, usersRuleIds, cToken);

        // A non-success allocation, such as NotFound when there are too few free licenses, is
        // returned with its status and an empty set.
        if (allocationResult.Status != StatusOperation.Success)
        {
            return new OperationResult<ISet<string>>(allocationResult.Status, new HashSet<string>());
        }

        allocationErrors = allocationResult.Result.AllocationErrors;
        // Users who had a previous license and were not reported in the error set; their old
        // licenses are audited below as revoked, split by the previous license type.
        var allocated = usersWithLicenses
            .Where(w => w.Value != null
                        && !allocationErrors.Contains(w.Key)).ToArray();
        var analystLicenses = allocated.Where(w => w.Value!.LicenseType == BILicenseTypes.Analyst)
            .Select(s => s.Key)
            .ToArray();

        var proAnalystLicenses = allocated.Where(w => w.Value!.LicenseType == BILicenseTypes.ProAnalyst)
            .Select(s => s.Key)
            .ToArray();

        var baseLicenses = allocated.Where(w => w.Value!.LicenseType == BILicenseTypes.Base)
            .Select(s => s.Key)
            .ToArray();

        // User names are looked up for every queued user; those in the error set are then left out
        // of the allocation audit text.
        var userNamesByIdsDictionary = await _usersService.GetUserNamesByIdsDictionary(usersToAllocate, cToken);
        var users = userNamesByIdsDictionary
            .Where(w => !allocationErrors.Contains(w.Key))
            .Select(s => new { id = s.Key, name = s.Value })
            .ToArray();
        
        await LogLicenseChange(analystLicenses, SecurityLoggableAction.AnalystLicencesRevoked);
        await LogLicenseChange(proAnalystLicenses, SecurityLoggableAction.ProLicencesRevoked);
        await LogLicenseChange(baseLicenses, SecurityLoggableAction.BaseLicencesRevoked);
        
        var userNames = string.Join(", ", users.Select(x => x.name));
        var changedParameterRecords = new List<ChangedParameterRecord>
        {
            new ChangedParameterRecord { ParameterName = "UserList", Value = userNames }
        };

        // One audit record per license type actually handed out. Each record carries the same list
        // of all processed users, not only those of that type. A type outside Base, Analyst and
        // ProAnalyst throws.
        foreach (var licenseTypeUsers in allocationResult.Result.UserLicensesByType)
        {
            var actionType = licenseTypeUsers.Key switch
            {
                BILicenseTypes.Base => SecurityLoggableAction.BaseLicencesAllocated,
                BILicenseTypes.Analyst => SecurityLoggableAction.AnalystLicencesAllocated,
                BILicenseTypes.ProAnalyst => SecurityLoggableAction.ProLicencesAllocated,
                _ => throw new ArgumentOutOfRangeException(nameof(licenseType), licenseType, null)
            };
            await _auditService.AddSecurityAuditRecordAsync(actionType, ImportanceLevel.Info,
                "User",
                userNames,
                string.Join(", ", users.Select(x => x.id)),
                changedParameterRecords,
                "Success",
                "Licenses were allocated");
        }

        return OperationResult.Success(allocationResult.Result.AllocationErrors);

        // Writes one revoke audit record for a group of users; an empty group writes nothing.
        // Names are read from the dictionary built above by user id.
        async Task LogLicenseChange(string[] changedUserIds, SecurityLoggableAction securityLoggableAction)
        {
            if (changedUserIds.Length == 0)
            {
                return;
            }

            var changedUserNames = string.Join(", ", changedUserIds.Select(s => userNamesByIdsDictionary[s]));
            var records = new List<ChangedParameterRecord>
            {
                new ChangedParameterRecord { ParameterName = "UserList", Value = changedUserNames }
            };
            await _auditService.AddSecurityAuditRecordAsync(securityLoggableAction, ImportanceLevel.Info,
                "User",
                changedUserNames,
                string.Join(", ", changedUserIds),
                records,
                "Success",
                "License action");
        }
    }

    /// <summary>
    /// Assigns free licenses of the given type to the listed users under the static semaphore,
    /// closing previous activations, blocking the licenses they replace and adjusting personal
    /// directory locks, then saves everything in one call.
    /// </summary>
    public async Task<IOperationResult<AllocatedLicenseDto>> LicenseAllocationToUsersList(ICollection<string> usersId,
        BILicenseTypes licType, int? licenseRuleId = null, Dictionary<string, int>? usersRuleIds = null,
        CancellationToken cToken = default)
    {
        var allocatedLicenseDto = new AllocatedLicenseDto(new HashSet<string>());
        
        // BL-758: Do not allocate licenses if the users count is zero since we would not do
        // anything anyway in that scenario.
        if (usersId.Count == 0)
        {
            return OperationResult.Success(allocatedLicenseDto);
        }

        // Waits with the cancellation token, so a cancelled caller leaves without entering the try
        // block and never releases a slot it did not take.
        await Semaphore.WaitAsync(cToken);
        try
        {
            // Asks for exactly as many licenses as ids in the list, the admin included, even
            // though the admin is skipped below.
            var records = await GetFreeUserLicensesByTypeAsync(licType, usersId.Count, cToken);

            // Fewer free licenses than users aborts the whole allocation with NotFound; nobody
            // gets a license.
            if (!ValidateAvailableLicensesCount(usersId, records))
            {
                return OperationResult.NotFound(default(AllocatedLicenseDto?));
            }

            var usersIdSet = new HashSet<string>(usersId);
            var adminUser = await _usersService.GetAdminUser();
            // The admin's user name is recorded in the result instead of receiving a license
            // through this loop.
            if (usersIdSet.Any(x => x == adminUser.Id))
            {
                allocatedLicenseDto.Add(adminUser.UserName);
            }

            usersIdSet.Remove(adminUser.Id);

            foreach (var userId in usersIdSet)
            {
                var licRel = await _db
                    .UserLicenseReferences
                    .Include(i => i.UserLicense)
                    .FirstOrDefaultAsync(f => f.UserId == userId, cToken);

                // Licenses are consumed from the front of the list, which the search orders
                // ProAnalyst first; RemoveAt(0) at the end of the step moves to the next one.
                var license = records.FirstOrDefault();
                if (license is not null)
                {
                    var licenseId = license.Id;
                    if (licRel != null)
                    {
                        var licenseReference = licRel.UserLicense;
                        // The license being replaced is blocked for one day, so free-license
                        // searches skip it until then.
                        if (licenseReference != null)
                        {
                            licenseReference.BlockedUntil = DateTime.UtcNow.AddDays(1);
                            _db.Update(licenseReference);
                        }

                        var activationHistoryRecord = await _db.UserLicenseActivationHistoryRecords
                            .Where(w => w.UserId == userId && w.UserLicenseId == licRel.UserLicenseId)
                            .OrderByDescending(o => o.ActivationDate)
                            .FirstOrDefaultAsync(cToken);
                        if (activationHistoryRecord != null)
                        {
                            activationHistoryRecord.EndDate = DateTime.UtcNow;
                            _db.Update(activationHistoryRecord);
                        }
                        
                        // The issuing rule is the per-user rule when the dictionary has an entry
                        // for the user, otherwise the shared rule id, which may be null.
                        licRel.IssuedRuleId =  usersRuleIds != null && usersRuleIds.ContainsKey(userId) ? usersRuleIds[userId] : licenseRuleId;
                        licRel.UserLicenseId = licenseId;
                        _db.Update(licRel);
                    }
                    else
                    {
                        var viewmodel = new UserLicenseReference()
                        {
                            UserId = userId, UserLicenseId = licenseId
                        };
                        viewmodel.IssuedRuleId =  usersRuleIds != null && usersRuleIds.ContainsKey(userId) ? usersRuleIds[userId] : licenseRuleId;
                        _db.Add(viewmodel);
                    }

                    _logger.LogInformation("Allocation license to user {Id}", userId);
                    _db.UserLicenseActivationHistoryRecords.Add(new UserLicenseActivationHistory()
                        { ActivationDate = DateTime.UtcNow, UserId = userId, UserLicenseId = licenseId });

                    allocatedLicenseDto.AddAllocatedLicense(userId, license.LicenseType);
                    // The personal directory is unlocked when a user receives an Analyst or
                    // ProAnalyst license and locked when they receive a Base license. Both checks
                    // use the requested type, not the type of the license actually handed out.
                    if (licType is BILicenseTypes.Analyst or BILicenseTypes.ProAnalyst)
                    {
                        var normalDir = await _db.Directories.FirstOrDefaultAsync(d =>
                            d.DirectoryType == DirectoryType.Personal && d.OwnerId == userId, cToken);
                        if (normalDir?.Locked == true)
                        {
                            normalDir.Locked = false;
                            _db.Update(normalDir);
                        }
                    }
                    else if (licType == BILicenseTypes.Base)
                    {
                        var myDir = await _db.Directories.FirstOrDefaultAsync(d =>
                            d.DirectoryType == DirectoryType.Personal && d.OwnerId == userId, cToken);
                        if (myDir != null)
                        {
                            myDir.Locked = true;
                            _db.Update(myDir);
                        }
                    }

                    // Removes the license just assigned so the next user gets a different one.
                    records.RemoveAt(0);
                }
            }
            
            try
            {
                // Every change of this call is written in one save; caches are cleared for all
                // requested ids, the admin included, only after it succeeds.
                await _db.SaveChangesAsync(cToken);

                foreach (var userId in usersId)
                {
                    await ClearUserAccessesCacheAsync(userId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error save in LicenseAllocationToUsersList");
                // Cancellation is rethrown; any other save error is logged and the method still
                // returns Success with the names collected so far.
                if (ex is OperationCanceledException)
                {
                    throw;
                }
            }
        }
        finally
        {
            // Released in finally so an exception or early return cannot leave later allocations
            // waiting forever.
            Semaphore.Release();
        }

        return OperationResult.Success(allocatedLicenseDto);
    }

    /// <summary>
    /// Takes licenses back from users. Only license types the caller may update on the admin
    /// license pages are collected: Base access covers Base, Pro access covers Analyst and
    /// ProAnalyst.
    /// </summary>
    public async Task<OperationResult<CollectLicensesDto>> LicenseCollector(List<string> usersId, bool withLockUser = true, CancellationToken cToken = default)
    {
        var licenseBaseAccess = await _accessService.IsMethodAccessible(AdminPageType.LicensesBase, AllowOperationType.Update, null, cToken);
        var licenseProAccess = await _accessService.IsMethodAccessible(AdminPageType.LicensesPro, AllowOperationType.Update, null, cToken);

        List<BILicenseTypes> accessibleLicenses = [];
        if (licenseBaseAccess)
        {
            accessibleLicenses.Add(BILicenseTypes.Base);
        }

        if (licenseProAccess)
        {
            accessibleLicenses.Add(BILicenseTypes.Analyst);
            accessibleLicenses.Add(BILicenseTypes.ProAnalyst);
        }

        var adminUser = await _usersService.GetAdminUser();
        // Removes the admin from the caller's list itself, so the admin never loses their license
        // here and the caller sees the shortened list.
        usersId.RemoveAll(r => r == adminUser.Id);

        CollectLicensesDto collectLicenses = new();

        foreach (var userId in usersId)
        {
            try
            {
                var userLicRel = await _db.UserLicenseReferences.Include(i => i.UserLicense)
                    .FirstOrDefaultAsync(f => f.UserId == userId, cToken);

                // Users without a license, or with a type the caller cannot manage, are skipped
                // silently.
                if (userLicRel is null)
                {
                    continue;
                }

                if (!accessibleLicenses.Contains(userLicRel.UserLicense.LicenseType))
                {
                    continue;
                }

                // Closes the latest activation entry so the history records when the license was
                // taken back.
                var activationHistoryRecord = await _db.UserLicenseActivationHistoryRecords
                    .Where(w => w.UserId == userId && w.UserLicenseId == userLicRel.UserLicenseId)
                    .OrderByDescending(o => o.ActivationDate)
                    .FirstOrDefaultAsync(cToken);
                if (activationHistoryRecord != null)
                {
                    activationHistoryRecord.EndDate = DateTime.UtcNow;
                    _db.Update(activationHistoryRecord);
                }
                
                var license = userLicRel.UserLicense;
                if (license != null)
                {
                    // The collected license stays blocked for one day, so free-license searches
                    // skip it until then.
                    var blockedUntil = DateTime.UtcNow.AddDays(1);
                    license.BlockedUntil = blockedUntil;
                    _db.Update(license);

                    collectLicenses.Add(license.LicenseType, userLicRel.UserId);
                }

                _db.Remove(userLicRel);
                // Saved per user, so users handled before a later failure keep their changes.
                await _db.SaveChangesAsync(cToken);
                await ClearUserAccessesCacheAsync(userId);

                if (!withLockUser)
                {
                    continue;
                }

                // When locking is requested the user is blocked and a Hangfire job is scheduled to
                // give them a license again after 72 hours and one minute (3 × 24 hours plus 1
                // minute).
                await _usersService.ExecuteUpdateUserBlockedUntil(userId);

                var time = TimeSpan.FromHours(3 * 24) + TimeSpan.FromMinutes(1);
                BackgroundJob.Schedule(() => AddLicenseToUserAsync(userId, CancellationToken.None), time);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception stops the loop and returns an error; users not reached yet
                // are left unchanged.
                return OperationResult.Error<CollectLicensesDto>(ex);
            }
        }

        return OperationResult.Success(collectLicenses);
    }
    
    /// <summary>
    /// Drops the user's cached security rules and cached user information so license changes take
    /// effect on their next request.
    /// </summary>
    private  Task ClearUserAccessesCacheAsync(string userId)
    {
        _securityRuleCacheService.ClearCacheByUsersIds(new [] {userId});
        return _currentScopeUserInfo.InvalidateUserInfoByUserIdAsync(userId);
    }

    /// <summary>
    /// Re-applies license rules to one user, typically from the job scheduled by LicenseCollector.
    /// Enabled rules that are not limited to new users are tried from the highest license type
    /// down, and the first rule whose user filter includes the user is applied.
    /// </summary>
    public async Task<bool> AddLicenseToUserAsync(string userId, CancellationToken cToken = default)
    {
        try
        {
            var ruleCandidates = await _db.LicenseRules.AsNoTracking()
                .Where(x => x.Enable
                            && !x.ApplyToNewUserOnly)
                .OrderByDescending(x => x.LicenseType)
                .ToListAsync(cToken);

            foreach (var rule in ruleCandidates)
            {
                // Each candidate rule resolves its full user list just to test membership.
                var usersInDb = await _usersService.GetUserIds(rule.UserFilter, cToken);

                if (usersInDb.Contains(userId))
                {
                    var allocationResult = await LicenseAllocationToUsersList([userId], rule.LicenseType, rule.Id, cToken: cToken);
                    // A rule match returns true even when no free license was available; that case
                    // is only logged.
                    if (allocationResult.Status == StatusOperation.NotFound)
                    {
                        _logger.LogError(new ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions.LicenseNotFoundException("licNotFound").ToString());
                    }
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            // Non-cancellation errors are logged and the method falls through to false;
            // cancellation is rethrown.
            _logger.LogError(ex.ToString());
            if (ex is OperationCanceledException)
            {
                throw;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes from the given list every license whose UID already exists in either the user or the
    /// plugin license table and adds a LicenseExistsError for each. Returns true when at least one
    /// duplicate was found; an empty or null list returns false without a query.
    /// </summary>
    private async Task<bool> LicenseExistsValidateAsync(List<ILicense> validlicenses, List<ErrorLicense> failedLicenses, CancellationToken cToken = default)
    {
        if (validlicenses.IsNullOrEmpty())
        {
            return false;
        }
        
        var uids = validlicenses.Select(x => x.LicenseUID);
        // The union of both tables' UIDs is filtered to the uploaded ones, so a single query
        // covers user and plugin licenses.
        var allLicenseUids = await _db.UserLicenses
            .Select(x => x.LicenseUID)
            .Union(_db.PluginLicenses.Select(x => x.LicenseUID))
            .Where(f => uids.Contains(f))
            .ToListAsync(cToken);

        if (allLicenseUids.Any())
        {
            foreach (var existingUid in allLicenseUids)
            {
                cToken.ThrowIfCancellationRequested();
                // Only one matching item is removed per existing UID, so two uploaded copies of
                // one already stored UID leave the second copy in the list.
                var existingLicense = validlicenses.Find(x => x.LicenseUID == existingUid);
                validlicenses.Remove(existingLicense);
                var errorLicense = new ErrorLicense
                {
                    LicenseId = existingUid,
                    Type = ErrorLicenseType.LicenseExistsError
                };
                failedLicenses.Add(errorLicense);
            }

            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Reads the uploaded file into memory, treats a .zip extension as a batch and anything else as
    /// one license, then drops licenses already stored. Nothing is saved here; the caller receives
    /// the successful entities to save.
    /// </summary>
    public async Task<IOperationResult<LicenseUploadResult>> UploadLicenseAsync(IFormFile licenseFile,
        bool isFirstUpload = false, CancellationToken cToken = default)
    {
        try
        {
            var filename = licenseFile.FileName;
            var isZip = Path.GetExtension(filename).ToLower() == ".zip";
            using var binaryReader = new BinaryReader(licenseFile.OpenReadStream());

            // The length is cast to int, so the whole file must fit in one byte array.
            var fileLength = (int)licenseFile.Length;

            var fileArray = binaryReader.ReadBytes(fileLength);

            var uploadResult = new LicenseUploadResult
            {
                SucceededLicenses = new List<ILicense>(),
                FailedLicenses = new List<ErrorLicense>()
            };

            if (isZip)
            {
                uploadResult.SucceededLicenses.AddRange(await ProcessBatchUploadAsync(fileArray, uploadResult, filename, cToken, isFirstUpload));
            }
            else
            {
                var license = await ProcessSingleUploadAsync(fileArray, uploadResult);
                if (license != null)
                {
                    uploadResult.SucceededLicenses.Add(license);
                }
            }

            // An empty zip sets Total to zero and is reported as a missing license file.
            if (uploadResult.Total == 0)
            {
                return OperationResult.Error<LicenseUploadResult>(
                    new LicenseFileNotFoundException(_localizer["LicenseFileIsNotFound"]));
            }

            await LicenseExistsValidateAsync(uploadResult.SucceededLicenses, uploadResult.FailedLicenses, cToken);

            return OperationResult.Success(uploadResult);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<LicenseUploadResult>(ex);
        }
    }

    /// <summary>
    /// Decodes every zip entry as one license. Up to 100 entries are processed in parallel here;
    /// larger archives are processed in chunks of 100, and the rest is handed to a background job
    /// once the conditions below are met.
    /// </summary>
    private async Task<List<ILicense>> ProcessBatchUploadAsync(byte[] fileArray, LicenseUploadResult uploadResult, string fileName, CancellationToken cToken = default, bool isFirstUpload = false)
    {
        await using var stream = new MemoryStream(fileArray);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entries = archive.Entries;
        var totalLicensesCount = entries.Count;
        uploadResult.Total = totalLicensesCount;

        // Concurrent collections because Parallel.ForEach workers add to them at the same time.
        var result = new ConcurrentBag<ILicense?>();
        var processingTimesSeconds = new List<double>();

        var masterLicenseUidRecord = await _db.BILicenseConfigs.FirstAsync(cToken);

        var errorLicenses = new ConcurrentBag<ErrorLicense>();

        // All entry bytes are copied out first because ZipArchive entries cannot be read from
        // several threads at once, and the background job needs the data after this archive is
        // disposed.
        var entryData = new ConcurrentDictionary<string, byte[]>();

        foreach (var entry in entries)
        {
            await using var entryStream = entry.Open();
            await using var entryMemoryStream = new MemoryStream();
            await entryStream.CopyToAsync(entryMemoryStream, cToken);
            entryData[entry.FullName] = entryMemoryStream.ToArray();
        }

        if (entries.Count > 100)
        {
            // Chunk loop: i steps 0, 100, 200 and so on; each pass takes the next 100 entries.
            for (var i = 0; i < entries.Count; i += 100)
            {
                var remainingEntriesTemp = entries.Skip(i);
                var entriesToProcess = remainingEntriesTemp.Take(100);

                var sw = Stopwatch.StartNew();

                Parallel.ForEach(entriesToProcess, entry =>
                {
                    var license = ProcessSingleLicense(entryData[entry.FullName], uploadResult, errorLicenses, masterLicenseUidRecord);
                    if (license != null)
                    {
                        result.Add(license);
                    }
                });

                sw.Stop();
                processingTimesSeconds.Add(sw.Elapsed.TotalSeconds);

                // On the first upload keep processing synchronously until at least one
                // Analyst or ProAnalyst license has been found.
                if (isFirstUpload && !result.Any(l => l is UserLicense { LicenseType : BILicenseTypes.Analyst or BILicenseTypes.ProAnalyst } ))
                {
                    continue;
                }

                // Entries after the current chunk, passed by full name to the background job.
                var remainingEntries = remainingEntriesTemp.Skip(100).Select(x => x.FullName);
                var processedCount = result.Count;

                // Estimate time per license
                double averageTimePerLicenseSeconds = 0;
                if (processedCount > 0)
                {
                    var totalProcessingTimeSeconds = processingTimesSeconds.Sum();
                    // Average seconds per valid license so far: total chunk time divided by
                    // licenses found. Example: 20 seconds for 100 entries that yielded 80 licenses
                    // gives 0.25 s each.
                    averageTimePerLicenseSeconds = totalProcessingTimeSeconds / processedCount;
                }

                // Calculate remaining time
                var remainingLicensesCount = remainingEntries.Count();
                // Continuing the example, 250 remaining entries estimate 62.5 seconds, added to
                // the current time as the expected finish.
                var estimatedRemainingTimeSeconds = remainingLicensesCount * averageTimePerLicenseSeconds;
                var estimatedRemainingTime = TimeSpan.FromSeconds(estimatedRemainingTimeSeconds);
                var currentDateTime = DateTime.UtcNow;
                var estimatedCompletionTime = currentDateTime.Add(estimatedRemainingTime);

                var jobInfo = new LicenseJobInfo
                {
                    TotalLicensesCount = totalLicensesCount,
                    ProcessedBeforeBackgroundTaskCount = processedCount,
                    JobStartTime = DateTime.UtcNow,
                    InitialEstimatedCompletionTime = estimatedCompletionTime,
                    ProcessedLicenses = new ConcurrentBag<ILicense?>(),
                    FailedLicenses = new ConcurrentBag<ErrorLicense>(),
                    JobStatus = JobStatus.InProgress
                };

                // When no entries remain the chunk loop ends without starting a job.
                if (remainingEntries.IsNullOrEmpty())
                {
                    break;
                }

                // The job is named after the uploaded file, and it receives the remaining names,
                // the copied entry data and the job info that tracks progress.
                _backgroundProcessing.TriggerNow("LicenseJob" + fileName, () =>
                    BackgroundProcessBatchUploadAsync(remainingEntries, entryData, jobInfo, cToken));

                // Only one background job is started per upload; the loop ends right after
                // triggering it.
                break;
            }
        }
        else
        {
            // Small archives are processed in one parallel pass; nulls from failed entries are
            // added and filtered out at the end.
            Parallel.ForEach(entries, entry =>
            {
                var license = ProcessSingleLicense(entryData[entry.FullName], uploadResult, errorLicenses, masterLicenseUidRecord);
                result.Add(license);
            });
        }

        if (!errorLicenses.IsNullOrEmpty())
        {
            // Replaces the failure list with the failures collected across all parallel workers.
            uploadResult.FailedLicenses = errorLicenses.ToList();
        }

        return result.Where(x => x != null).ToList();
    }

    /// <summary>
    /// Sets the LicenseJobInfo into memory cache
    /// </summary>
    /// <param name="jobInfo">The LicenseJobInfo object that will be set into the memory cache</param>
    private void SetLicenseJobInfoIntoMemoryCache(LicenseJobInfo jobInfo)
    {
        // One fixed cache key is shared by all upload jobs. The entry expires 30 minutes after the
        // current estimated completion time.
        _memoryCache.Set("LicenseJob", jobInfo,
            new MemoryCacheEntryOptions().SetAbsoluteExpiration(jobInfo.CurrentEstimatedCompletionTime
                .AddMinutes(30)));
    }

    /// <summary>
    /// Processes and saves into database remaining licenses in the background thread
    /// </summary>
    /// <param name="remainingEntriesNames">Remaining licenses that need to be processed</param>
    /// <param name="entryData">Data dictionary of all license entries from the archive</param>
    /// <param name="jobInfo">Object containing information about the license processing job</param>
    /// <param name="cToken">Cancellation token for canceling the operation if necessary</param>
    public async Task BackgroundProcessBatchUploadAsync(
        IEnumerable<string> remainingEntriesNames,
        ConcurrentDictionary<string, byte[]> entryData,
        LicenseJobInfo jobInfo,
        CancellationToken cToken = default)
    {
        try
        {
            // Everything the job saves is inside one transaction, so a failure rolls back every
            // license of the batch.
            await using var transaction = await _db.Database.BeginTransactionAsync(cToken);
            try
            {
                // Set initial license processing job information into the memory cache.
                // This allows the server to correctly roll back incomplete transactions.
                SetLicenseJobInfoIntoMemoryCache(jobInfo);

                var masterLicenseUidRecord = await _db.BILicenseConfigs.FirstAsync(cToken);

                // Calculate the number of CPU cores that will process the remaining licenses
                var actualProc = Environment.ProcessorCount == 1 ? 1 : Environment.ProcessorCount / 2;
                
                cToken.ThrowIfCancellationRequested();
                
                // Each worker adds to the job info bags and refreshes the cache entry after every
                // license.
                Parallel.ForEach(remainingEntriesNames, new ParallelOptions { MaxDegreeOfParallelism = actualProc }, entryName =>
                {
                    ProcessSingleLicense(entryData[entryName], jobInfo, masterLicenseUidRecord);
                });
                
                var processedLicensesList = jobInfo.ProcessedLicenses?.ToList();
                var failedLicensesList = jobInfo.FailedLicenses?.ToList();

                // Removes licenses already stored in either table; the bags are rebuilt only when
                // something was removed.
                if (await LicenseExistsValidateAsync(processedLicensesList, failedLicensesList, cToken))
                {
                    jobInfo.ProcessedLicenses = new ConcurrentBag<ILicense?>(processedLicensesList);
                    jobInfo.FailedLicenses = new ConcurrentBag<ErrorLicense>(failedLicensesList);
                }

                var licenses = jobInfo.ProcessedLicenses.ToList();

                // Check whether any user license from the batch already exists inside the database.
                var uids = jobInfo.ProcessedLicenses.Select(x => x.LicenseUID);
                var allLicenseUids = await _db.UserLicenses
                    .Select(x => x.LicenseUID)
                    .Where(f => uids.Contains(f))
                    .ToListAsync(cToken);

                if (allLicenseUids.Any())
                {
                    foreach (var existingUid in allLicenseUids)
                    {
                        cToken.ThrowIfCancellationRequested();
                        var existingLicense = jobInfo.ProcessedLicenses.FirstOrDefault(x => x.LicenseUID == existingUid);
                        licenses.Remove(existingLicense);
                        var failedLicense = new ErrorLicense
                        {
                            LicenseId = existingUid,
                            Type = ErrorLicenseType.LicenseExistsError
                        };
                        jobInfo.FailedLicenses.Add(failedLicense);
                    }

                    jobInfo.ProcessedLicenses = new ConcurrentBag<ILicense?>(licenses);
                }

                // An exception result from saving is rethrown so the transaction below is rolled
                // back.
                var savingResult = await SaveUserLicensesAsync(licenses, cToken);
                if (savingResult.Status == StatusOperation.Exception)
                {
                    throw savingResult.Exception;
                }

                jobInfo.JobStatus = JobStatus.Finished;

                int proLicenseCount = 0;
                int baseLicenseCount = 0;
                int cpmLicenseCount = 0;

                // Counts for the audit entry: Base user licenses, every other user license as Pro,
                // and plugin licenses as CPM. A counter that stays at zero is left out of the
                // audit parameters.
                foreach (var license in jobInfo.ProcessedLicenses)
                {
                    if (license is UserLicense userLicense)
                    {
                        if (userLicense.LicenseType == BILicenseTypes.Base)
                        {
                            baseLicenseCount++;
                        }
                        else
                        {
                            proLicenseCount++;
                        }
                    }
                    else if (license is PluginLicense)
                    {
                        cpmLicenseCount++;
                    }
                }

                var changedParameterRecords = new List<ChangedParameterRecord>();

                if (proLicenseCount > 0)
                {
                    changedParameterRecords.Add(new ChangedParameterRecord
                    {
                        ParameterName = "ProLicensesAmount", Value = proLicenseCount.ToString()
                    });
                }

                if (baseLicenseCount > 0)
                {
                    changedParameterRecords.Add(new ChangedParameterRecord
                    {
                        ParameterName = "BaseLicensesAmount", Value = baseLicenseCount.ToString()
                    });
                }

                if (cpmLicenseCount > 0)
                {
                    changedParameterRecords.Add(new ChangedParameterRecord
                    {
                        ParameterName = "CPMLicensesAmount", Value = cpmLicenseCount.ToString()
                    });
                }

                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.LicenceUploaded, ImportanceLevel.Info,
                    "BackgroundLicenseUpload",
                    null,
                    null,
                    changedParameterRecords,
                    "Success",
                    "Successful licenses batch uploaded in background process",
                    null,
                    null,
                    null,
                    cToken);
                
                // Commit happens only after the audit record is written, so the licenses and their
                // audit entry are stored together or not at all.
                await transaction.CommitAsync(cToken);
            }
            catch (Exception)
            {
                // Rollback is not given the token, so it still runs after a cancellation.
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            // Cancellation is logged at information level and other failures as errors; both are
            // rethrown to the job runner.
            if (ex is OperationCanceledException)
            {
                _logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {nameof(BackgroundProcessBatchUploadAsync)}");
                throw;
            }
            else
            {
                _logger.LogError(ex, "An error occurred while executing method: {MethodName}", nameof(BackgroundProcessBatchUploadAsync));
                throw;
            }
        }
        finally
        {
            // Clear license processing job information from the memory cache.
            _memoryCache.Remove("LicenseJob");
        }
    }

    /// <summary>
    /// Processes a single license one by one and adds it to the jobInfo object properties
    /// </summary>
    /// <param name="entryData">Data of a single file with a license</param>
    /// <param name="jobInfo">Data about the background task performed</param>
    /// <param name="masterLicenseUidRecord">Master license UID record.</param>
    private void ProcessSingleLicense(byte[] entryData, LicenseJobInfo jobInfo, ZaldeTec.Database.Entities.BILicenseConfig masterLicenseUidRecord)
    {
        // The entry bytes are read as UTF-8 text, which must be the base64 license.
        using var stream = new MemoryStream(entryData);
        var licenseResult = GetLicenseFromBase64(Encoding.UTF8.GetString(stream.ToArray()), masterLicenseUidRecord);
        ProcessLicenseResult(licenseResult, jobInfo);
        // The cache entry is refreshed after every license, so its contents follow the job's
        // progress.
        SetLicenseJobInfoIntoMemoryCache(jobInfo);
    }

    /// <summary>
    /// Processes the result from GetLicenseFromBase64 function and adds license or error
    /// </summary>
    /// <param name="licenseResult">Tuple containing a possible error and an ILicense instance</param>
    /// <param name="jobInfo">The LicenseJobInfo object the result will be added to</param>
    private static void ProcessLicenseResult((ErrorLicense? licenseParsingError, ILicense? license) licenseResult,
        LicenseJobInfo jobInfo)
    {
        // A result with a license goes to the processed bag, a result with an error to the failed
        // bag; a null jobInfo is skipped by the null-conditional calls.
        if (licenseResult.license != null)
        {
            jobInfo?.ProcessedLicenses.Add(licenseResult.license);
        }
        else if (licenseResult.licenseParsingError != null)
        {
            jobInfo?.FailedLicenses.Add(licenseResult.licenseParsingError);
        }
    }

    /// <summary>
    /// Processes a single license that was uploaded
    /// </summary>
    /// <param name="fileArray">Array of bytes of license file to process</param>
    /// <param name="uploadResult">Result of the licenses uploading comprising several fields (total, succeeded, specific failures)</param>
    /// <returns>Null or instance of ILicense</returns>
    private async Task<ILicense?> ProcessSingleUploadAsync(byte[] fileArray,
        LicenseUploadResult uploadResult)
    {
        // Single-file path: one validation against the first configuration row; the failures list
        // is replaced with what this file produced.
        var masterLicenseUidRecord = await _db.BILicenseConfigs.FirstAsync();

        var errorLicenses = new ConcurrentBag<ErrorLicense>();
        var licenseResult = ProcessSingleLicense(fileArray, uploadResult, errorLicenses, masterLicenseUidRecord);
        uploadResult.FailedLicenses = errorLicenses.ToList();

        // Total is set to 1 whether or not the file was valid, so a failed single file is not
        // reported as missing.
        uploadResult.Total = 1;
        return licenseResult;
    }

    /// <summary>
    /// Processes a single license and updates the uploadResult fields
    /// </summary>
    /// <param name="entryData">Data of a single file with a license</param>
    /// <param name="uploadResult">Result of the licenses uploading comprising several fields (total, succeeded, specific failures)</param>
    /// <param name="errorLicenses">Concurrent collection of the licenses that failed to be processed</param>
    /// <param name="masterLicenseUidRecord">Master license UID record.</param>
    /// <returns>Null or instance of ILicense</returns>
    private ILicense? ProcessSingleLicense(byte[] entryData, LicenseUploadResult uploadResult,
        ConcurrentBag<ErrorLicense> errorLicenses, ZaldeTec.Database.Entities.BILicenseConfig masterLicenseUidRecord)
    {
        // Shared by the single and batch paths: decodes the bytes as UTF-8 base64 text, adds
        // failures to the concurrent bag and counts successes by type under the lock.
        using var stream = new MemoryStream(entryData);
        var (licenseParsingError, license) =
            GetLicenseFromBase64(Encoding.UTF8.GetString(stream.ToArray()), masterLicenseUidRecord);

        if (licenseParsingError != null)
        {
            errorLicenses.Add(licenseParsingError);
            return null;
        }

        // Reached only with a license, since GetLicenseFromBase64 returns either an error or an
        // entity.
        IncrementLicenseCountWithLock(license, uploadResult);

        return license;
    }

    /// <summary>
    /// Increases the count of the proper type of licenses which are to be returned as a response
    /// </summary>
    /// <param name="license">The processed ILicense instance</param>
    /// <param name="uploadResult">Result of the licenses uploading comprising several fields (total, succeeded, specific failures)</param>
    private static void IncrementLicenseCountWithLock(ILicense? license, LicenseUploadResult uploadResult)
    {
        // Counters are plain integers on a shared object, so the increments are serialized here
        // for parallel callers.
        lock (_licenseCounterLock)
        {
            if (license is UserLicense userLicense)
            {
                // Base counts as base and every other user license type counts as Pro; plugin
                // licenses count as CPM.
                if (userLicense.LicenseType == BILicenseTypes.Base)
                {
                    uploadResult.BaseLicensesCount++;
                }
                else
                {
                    uploadResult.ProLicensesCount++;
                }
            }
            else if (license is PluginLicense)
            {
                uploadResult.CPMLicensesCount++;
            }
        }
    }

    /// <summary>
    /// True when any license in the table is valid, inside its date range and has the special-graph
    /// flag, whether or not it is assigned to a user.
    /// </summary>
    public Task<bool> IsSpecialGraphsEnabledByLicense()
    {
        return _db.UserLicenses.AnyAsync(w => w.StartDate <= DateTime.UtcNow
                                              && w.EndDate >= DateTime.UtcNow
                                              && w.LicenseStatus == LicenseStatus.Valid
                                              && w.SpecialGraphEnabled);
    }

    /// <summary>
    /// True when any plugin license is marked Valid and today lies within its dates.
    /// </summary>
    public Task<bool> IsCPMLicenseEnabledAsync()
    {
        return _db.PluginLicenses.AnyAsync(l =>
            l.LicenseStatus == LicenseStatus.Valid
            && l.StartDate <= DateTime.UtcNow
            && l.EndDate >= DateTime.UtcNow
        );
    }

    /// <summary>
    /// Picks the plugin license to show: among Valid and Expired ones, an active valid license is
    /// preferred; otherwise the one with the latest end date is returned marked Expired.
    /// </summary>
    public async Task<PluginLicense?> GetRelevantCPMLicenseAsync()
    {
        var licenses = await _db.PluginLicenses
            .Where(l => l.LicenseStatus == LicenseStatus.Valid || l.LicenseStatus == LicenseStatus.Expired)
            .OrderByDescending(l => l.EndDate)
            .ToListAsync();

        // No Valid or Expired plugin license at all returns null.
        if (licenses.Count == 0)
        {
            return null;
        }

        var license = licenses.Find(l =>
            l.LicenseStatus == LicenseStatus.Valid
            && l.StartDate <= DateTime.UtcNow
            && l.EndDate >= DateTime.UtcNow
        );

        if (license != null)
        {
            return license;
        }

        // The list is sorted by end date descending, so index 0 is the most recently ending
        // license. Its status is changed only on the tracked entity; nothing here saves it.
        var inactiveLicense = licenses[0];
        inactiveLicense.LicenseStatus = LicenseStatus.Expired;
        return inactiveLicense;
    }

    /// <summary>
    /// Checks the stored status of the user's license; its start and end dates are not compared
    /// here.
    /// </summary>
    public Task<bool> IsUserHasActiveLicenseAsync(string userId)
    {
        return _db.UserLicenseReferences.Include(i => i.UserLicense)
            .AnyAsync(f => f.UserId == userId && f.UserLicense.LicenseStatus == LicenseStatus.Valid);
    }

    public async Task<BILicenseTypes> GetUserLicenseAsync(string userId, CancellationToken cToken = default)
    {
        var userLicenseRelationship = await _db.UserLicenseReferences
            .Include(i => i.UserLicense)
            .AsNoTracking()
            .FirstOrDefaultAsync(f => f.UserId == userId, cToken);

        // A user with no license reference gets the enum's default value.
        return userLicenseRelationship?.UserLicense?.LicenseType ?? default;
    }
}
