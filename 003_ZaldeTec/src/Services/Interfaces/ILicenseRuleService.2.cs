/*
 * Declares management of LicenseRule entities: paging, reading, creating, updating and deleting
 * rules. It also covers giving licenses to users, resolving user ids from security filters and
 * handling user changes through ManageLicenseAsync.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.ViewModels.License;

namespace ZaldeTec.Services.Interfaces
{
   public interface ILicenseRuleService
   {
      /// <summary>
      /// rules defaults to null, so callers may leave out an explicit rule list.
      /// </summary>
      Task<bool> AddLicenseToUser(string userId, IList<LicenseRule> rules = null);

      Task<OperationResult<PagedList<LicenseRule>>> GetPageAsync(LicenseRulePageRequest request);

      Task<OperationResult<PagedList<LicenseTypeViewRecord>>> GetLicensesTypes();

      Task<OperationResult<LicenseRule>> GetAsync(int id, CancellationToken token = default);

      Task<IOperationResult<LicenseRule>> CreateAsync(LicenseRule entity, CancellationToken token = default);

      Task<IOperationResult<LicenseRule>> DeleteAsync(int id, CancellationToken cToken = default);

      /// <summary>
      /// exceptLicensedUsers defaults to true. The result is a HashSet, so each user id appears at
      /// most once.
      /// </summary>
      Task<HashSet<string>> GetUserIds(List<SecurityFilter> filters, bool exceptLicensedUsers = true);
      
      Task<LicenseStatusDTO> LicenseStatus(string userId);
      
      Task<IOperationResult<LicenseRule>> UpdateAsync(int id, LicenseRuleRequest entity, CancellationToken token = default);

      /// <summary>
      /// There are two overloads: one for a single user that takes an isNeedAllRules flag, and one
      /// for a sequence of users without that flag.
      /// </summary>
      Task ManageLicenseAsync(ZaldeTecUser user, ChangeType changeType, bool isNeedAllRules);
      Task ManageLicenseAsync(IEnumerable<ZaldeTecUser> users, ChangeType changeType);
      Task<bool> AllocateToNewUser(string userId);
      Task UpdateUsersRules(List<LicenseRule> entityList);
   }
}
