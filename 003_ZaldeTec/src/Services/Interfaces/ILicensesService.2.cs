/*
 * Declares user license operations: checking expiration and validity, finding free licenses of a
 * BILicenseTypes type, allocating and collecting licenses for lists of users, reporting paged
 * details and usage, and uploading license files.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.LicenseDTOs;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.License;
using QLicenseCore;

namespace ZaldeTec.Services.Interfaces;

public interface ILicensesService
{
   Task<DateTime?> CheckLicenseExpiration(CancellationToken cToken = default);
   Task<bool> CheckUserLicenseAsync(string userId);
   Task CheckUserLicensesValidity();
   Task<UserLicense> GetFreeUserLicenseAsync(BILicenseTypes type);
   /// <summary>
   /// Each free license lookup comes in a plain variant and a WithLock variant. A lookup returns
   /// either one license or a list capped by limit.
   /// </summary>
   Task<UserLicense> GetFreeUserLicenseWithLockAsync(BILicenseTypes type);
   Task<List<UserLicense>> GetFreeUserLicensesByTypeAsync(BILicenseTypes type, int limit, CancellationToken token = default);
   Task<IEnumerable<UserLicense>> GetFreeUserLicensesByTypeWithLockAsync(BILicenseTypes type, int limit, CancellationToken token = default);
   Task<PagedList<LicenseDetailsViewModel>> GetLicenseDetails(LicenseDetailsPageRequest request);
   Task<PagedList<LicenseUsageViewModel>> GetLicenseUsageByTypesAndEndDates(LicenseUsageRequest request, CancellationToken token = default);
   /// <summary>
   /// LicenseAllocation returns a set of strings in its result, while LicenseAllocationToUsersList
   /// returns an AllocatedLicenseDto. Both accept an optional rule id and an optional map of rule
   /// ids keyed by user string.
   /// </summary>
   Task<IOperationResult<ISet<string>>> LicenseAllocation(LicenseAllocationViewModel licenseAllocation, BILicenseTypes licenseType, int? licenseRuleId = null, Dictionary<string, int> usersRuleIds = null);
   Task<IOperationResult<AllocatedLicenseDto>> LicenseAllocationToUsersList(ICollection<string> usersId, BILicenseTypes licType, int? licenseRuleId = null, Dictionary<string, int> usersRuleIds = null);
   Task<OperationResult<CollectLicensesDto>> LicenseCollector(List<string> usersId, bool withLockUser = true);
   Task<IOperationResult> SetAdminLicense();
   Task<bool> IsSpecialGraphsEnabledByLicense();
   Task<bool> IsUserHasActiveLicenseAsync(string userId);
   Task<IOperationResult<LicenseUploadResult>> UploadLicenseAsync(IFormFile licenseFile, bool isFirstUpload = false);
   /// <summary>
   /// Takes the names of entries still to process, a ConcurrentDictionary of entry bytes keyed by
   /// name, and a LicenseJobInfo.
   /// </summary>
   Task BackgroundProcessBatchUploadAsync(IEnumerable<string> remainingEntriesNames, ConcurrentDictionary<string, byte[]> entryData, LicenseJobInfo jobInfo);
}
