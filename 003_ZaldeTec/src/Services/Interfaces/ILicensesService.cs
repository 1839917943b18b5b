using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.LicenseDTOs;
using ZaldeTec.ViewModels.License;
using QLicenseCore;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.Licenses;
using ZaldeTec.SerializationTypes;
using LicenseUsageViewModel = ZaldeTec.ViewModels.License.LicenseUsageViewModel;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Интерфейс для работы с пользовательскими лицензиями
/// </summary>
public interface ILicensesService
{
    /// <summary>
    /// Проверить срок действия всех лицензий системы
    /// Данный метод будет обновлять статусы лицензии<br/>
    /// И фиксировать время окончания лицензий системы в кэше<br/>
    /// Данный метод реализован для того чтобы не проверять срок действия лицензии перед каждым запросом
    /// </summary>
    /// <param name="cToken"></param>
    /// <returns>Дата планового завершения лицензии</returns>
    Task<DateTime?> CheckLicenseExpiration(CancellationToken cToken = default);

    /// <summary>
    /// Проверить есть ли у пользователя активные лицензии (а так же с даты покупки по дату окончания этой лицензии и лицензия "не заблокирована" для пользователя)
    /// </summary>
    /// <param name="userId"></param>
    Task<bool> CheckUserLicenseAsync(string userId);

    /// <summary>
    /// Проверить валидную цифровую подпись всех пользовательских лицензий<br/>
    /// Проверяются <see cref="UserLicense"/> и пользовательские <see cref="PluginLicense"/>
    /// </summary>
    /// <param name="cToken"></param>
    Task CheckUserLicensesValidity(CancellationToken cToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle null before using the license.
    /// </summary>
    Task<UserLicense?> GetFreeUserLicenseAsync(BILicenseTypes type, CancellationToken cToken = default);
    /// <summary>
    /// Lock-taking counterpart of GetFreeUserLicenseAsync with the same nullable result.
    /// </summary>
    Task<UserLicense?> GetFreeUserLicenseWithLockAsync(BILicenseTypes type, CancellationToken cToken = default);

    /// <summary>
    /// limit has no default. Returns a List, while the lock-taking counterpart below returns an
    /// IEnumerable.
    /// </summary>
    Task<List<UserLicense>> GetFreeUserLicensesByTypeAsync(BILicenseTypes type, int limit , CancellationToken token = default);
    
    /// <summary>
    /// Lock-taking counterpart of GetFreeUserLicensesByTypeAsync, with the same type and limit
    /// parameters.
    /// </summary>
    Task<IEnumerable<UserLicense>> GetFreeUserLicensesByTypeWithLockAsync(BILicenseTypes type, int limit, CancellationToken cToken = default);
    /// <summary>
    /// Получить все пользовательские лицензии с доп информацией
    /// </summary>
    Task<PagedList<ViewModels.LicenseDetailsViewModel>> GetLicenseDetailsAsync(LicenseDetailsPageRequest request);

    /// <summary>
    /// Получить все пользовательские лицензии с доп информацией
    /// </summary>
    Task<PagedList<LicenseUsageViewModel>> GetLicenseUsageByTypesAndEndDates(LicenseUsageRequest request,
        CancellationToken token = default);

    /// <summary>
    /// Выделение лицензий пользователям. Возвращает список имен пользователей, которым была выделена лицензия
    /// </summary>
    /// <param name="licenseAllocation"></param>
    /// <param name="licenseType"></param>
    /// <param name="licenseRuleId">если указать, лицензия будет выдана по правилу</param>
    /// <param name="cToken"></param>
    Task<IOperationResult<ISet<string>>> LicenseAllocation(
        LicenseAllocationViewModel licenseAllocation,
        BILicenseTypes licenseType,
        int? licenseRuleId = null,
        Dictionary<string, int>? usersRuleIds = null,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Takes user ids directly instead of a LicenseAllocationViewModel. It returns an
    /// AllocatedLicenseDto rather than a set of names. licenseRuleId and usersRuleIds default to
    /// null, as they do in LicenseAllocation.
    /// </summary>
    Task<IOperationResult<AllocatedLicenseDto>> LicenseAllocationToUsersList(
        ICollection<string> usersId,
        BILicenseTypes licType,
        int? licenseRuleId = null,
        Dictionary<string, int>? usersRuleIds = null,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Собрать лицензии пользователей в резерв. Возвращает количество освободившихся лицензий.
    /// </summary>
    /// <param name="usersId"></param>
    /// <param name="withLockUser">не удалять лицензию у пользователя внутри функции</param>
    /// <param name="cToken"></param>
    Task<OperationResult<CollectLicensesDto?>> LicenseCollector(
        List<string> usersId,
        bool withLockUser = true,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Takes no parameters and no cancellation token.
    /// </summary>
    Task<IOperationResult> SetAdminLicense();

    /// <summary>
    /// Проверяет, доступна ли лицензия на добавление спец. графиков
    /// </summary>
    public Task<bool> IsSpecialGraphsEnabledByLicense();

    /// <summary>
    /// Проверяет существует ли хотя бы одна лицензия на добавление CPM,
    /// и актуальное использование год+ca. Бонус: актуальный РЧ будет отправлен в кэш
    /// </summary>
    public Task<bool> IsCPMLicenseEnabledAsync();

    /// <summary>
    /// May return null; IsCPMLicenseEnabledAsync answers the yes-or-no question instead.
    /// </summary>
    public Task<PluginLicense?> GetRelevantCPMLicenseAsync();
    
    /// <summary>
    /// Проверяет существует ли АКТИВНАЯ пользовательская лицензия
    /// </summary>
    /// <exception cref="CriticalQLicenseException"></exception>
    Task<bool> IsUserHasActiveLicenseAsync(string userId);

    /// <summary>
    /// Загрузка пользовательской лицензии
    /// </summary>
    Task<IOperationResult<LicenseUploadResult>> UploadLicenseAsync(
        IFormFile licenseFile,
        bool isFirstUpload = false,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Загрузка пакета лицензий
    /// </summary>
    Task BackgroundProcessBatchUploadAsync(
        IEnumerable<string> remainingEntriesNames,
        ConcurrentDictionary<string, byte[]> entryData,
        LicenseJobInfo jobInfo,
        CancellationToken cToken = default
    );

    /// <summary>
    /// Получить тип лицензии пользователя
    /// </summary>
    /// <exception cref="CriticalQLicenseException"></exception>
    Task<BILicenseTypes> GetUserLicenseAsync(string userId, CancellationToken cToken = default);
}
