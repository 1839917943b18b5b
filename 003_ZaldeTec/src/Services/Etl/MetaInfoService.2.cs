/*
 * Gathers meta information for an application's ETL tables, but only after checking that each
 * table belongs to the application and that the current user may see it. Both methods first turn
 * the public app Guid into the internal id that the link table, section lookup and access checker
 * use. GetDataSetMetaInformationAsync checks one table, choosing its checks by the table's runtime
 * type. GetApplicationDataSetsMetaInformation builds a list of row and field counts for the
 * application's section access table and its linked data sets. In both, the factory supplies the
 * service that reads the figures.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Services.Utils;
using ZaldeTec.Exceptions;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Security;
using ZaldeTec.Repositories.Applications;
using ZaldeTec.Repositories.Interfaces.Applications;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ViewModels;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.FusionCache;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Core.OperationLog;
using ZaldeTec.Services.Interfaces.Etl;

namespace ZaldeTec.Services.Etl
{
    /// <summary>
    /// Holds no state of its own beyond the injected collaborators, so each call depends only on
    /// its arguments, the database and the current user.
    /// </summary>
    public sealed class MetaInfoService : IMetaInfoService
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly ISectionAccessTablesService _sectionAccessTablesService;
        private readonly IRestrictionsService _restrictionsService;
        private readonly IDataSetMetaInformationServiceFactory _dataSetMetaInformationServiceFactory;
        private readonly IApplicationRepository _appRepo;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IUsersService _usersService;

        public MetaInfoService(ZaldeTecDatabaseContext db, ISectionAccessTablesService sectionAccessTablesService, IRestrictionsService restrictionsService, 
            IDataSetMetaInformationServiceFactory dataSetMetaInformationServiceFactory, IApplicationRepository appRepo, IAccessCheckerFacade accessCheckerFacade, 
            IUsersService usersService)
        {
            _db = db;
            _sectionAccessTablesService = sectionAccessTablesService;
            _restrictionsService = restrictionsService;
            _dataSetMetaInformationServiceFactory = dataSetMetaInformationServiceFactory;
            _appRepo = appRepo;
            _accessCheckerFacade = accessCheckerFacade;
            _usersService = usersService;
        }

        /// <summary>
        /// Returns NotFound when the table is missing, not linked to the app or not the app's
        /// section table, and AccessDenied when a check fails.
        /// </summary>
        public async Task<IOperationResult<DataSetMetaInformationDTO>> GetDataSetMetaInformationAsync(int dataSetId, Guid appId, CancellationToken cToken = default)
        {
            var table = await _db.EtlTables.FirstOrDefaultAsync(set => set.Id == dataSetId, cToken);

            if (table == null)
                return OperationResult.NotFound<DataSetMetaInformationDTO>(null);

            var appInternalId = await _appRepo.GetAppInternalIdAsync(appId, cToken);

            // Tables of any other runtime type skip both branches and go straight to the factory.
            switch (table)
            {
                case DataSet _:
                    if (!await _db.ApplicationDataSets.AnyAsync(link => link.ApplicationId == appInternalId && link.DataSet.Id == dataSetId, cToken))
                        return OperationResult.NotFound<DataSetMetaInformationDTO>(null);

                    // A null section is passed here, unlike the list method, which passes the
                    // section it already loaded; a Success status falls through with no further
                    // check.
                    var accessSATables = await _sectionAccessTablesService.CurrentUserHasAccessToMetaInformationAsync(appId, null, cToken);

                    switch (accessSATables.Status)
                    {
                        case StatusOperation.Error:
                            return OperationResult.Error<DataSetMetaInformationDTO>(accessSATables.Exception);
                        case StatusOperation.AccessDenied:
                            return OperationResult.AccessDenied<DataSetMetaInformationDTO>(null);
                        case StatusOperation.NotFound:
                            // On NotFound the data set is refused only when
                            // ExistRLsOmitOnDataSetAsync reports true for this data set and app.
                            if (await _restrictionsService.ExistRLsOmitOnDataSetAsync(dataSetId, appId, cToken))
                                return OperationResult.AccessDenied<DataSetMetaInformationDTO>(null);

                            break;
                    }

                    break;
                case SectionAccessTable _:
                    var appSection = await _sectionAccessTablesService.GetAsync(appInternalId, cToken);

                    // The requested id must equal this application's own section table, so a
                    // section table of another app yields NotFound.
                    if (appSection.Status != StatusOperation.Success || appSection.Result == null || appSection.Result.Id != dataSetId)
                        return OperationResult.NotFound<DataSetMetaInformationDTO>(null);

                    var userId = await _usersService.GetCurrentUserIdAsync(cToken);

                    // Viewing a section table requires Update permission on the application, not
                    // just the data set checks above.
                    if (!await _accessCheckerFacade.CheckAsync<Application, int>(appInternalId, AllowOperationType.Update, userId, cToken))
                        return OperationResult.AccessDenied<DataSetMetaInformationDTO>(null);

                    break;
            }

            // The factory picks the meta information service from the table's runtime type, so the
            // loaded entity is passed rather than a fresh instance.
            return await _dataSetMetaInformationServiceFactory.Create(table).GetMetaInformationAsync(dataSetId, cToken);
        }

        /// <summary>
        /// Always returns Success, and tables whose meta information fails are left out, so a
        /// caller sees omissions rather than errors.
        /// </summary>
        public async Task<IOperationResult<ApplicationDataSetsMetaInformationViewModel>> GetApplicationDataSetsMetaInformation(Guid appId,
            CancellationToken cToken = default)
        {
            var internalAppId = await _appRepo.GetAppInternalIdAsync(appId, cToken);
            var dataSetMetaInformationModel = new ApplicationDataSetsMetaInformationViewModel();
            // The status of this lookup steers the rest: Success may add the section entry and
            // allows an early return, while NotFound turns on the per-set filter in the loop.
            var taskSection = await _sectionAccessTablesService.GetAsync(internalAppId, cToken);
            if (taskSection.Status == StatusOperation.Success)
            {
                var section = taskSection.Result;
                var userId = await _usersService.GetCurrentUserIdAsync(cToken);

                if (await _accessCheckerFacade.CheckAsync<Application, int>(internalAppId, AllowOperationType.Update, userId,
                        cToken))
                {
                    // The empty SectionAccessTable only selects the factory's service; the real id
                    // comes from section.Id.
                    var metaInformationDataSet = await _dataSetMetaInformationServiceFactory.Create(new SectionAccessTable()).GetMetaInformationAsync(section.Id, cToken);

                    if (metaInformationDataSet.IsSuccess)
                        dataSetMetaInformationModel.Data.Add(new ApplicationDataSetsMetaInformationDto()
                        {
                            DataSetId = section.Id,
                            RowCount = metaInformationDataSet.Result.Table.RowCount,
                            FieldsCount = metaInformationDataSet.Result.Table.FieldsCount
                        });

                }

                var accessSATables = await _sectionAccessTablesService.CurrentUserHasAccessToMetaInformationAsync(appId, section, cToken);

                // On Error or AccessDenied the result holds at most the section entry, and no data
                // sets are listed.
                if (accessSATables.Status is StatusOperation.Error or StatusOperation.AccessDenied)
                    return OperationResult.Success(dataSetMetaInformationModel);
            }

            // Projecting the navigation can yield null entries, which the filter below skips only
            // in the NotFound case.
            foreach (var set in await _db.ApplicationDataSets.Where(set => set.ApplicationId == internalAppId).Select(set => set.DataSet).ToListAsync(cToken))
            {
                // For example, with no section table and two linked sets, one of them reported by
                // ExistRLsOmitOnDataSetAsync, only the other is listed; with any other status all
                // linked sets are tried.
                if (taskSection.Status == StatusOperation.NotFound 
                    && (set == null || await _restrictionsService.ExistRLsOmitOnDataSetAsync(set.Id, appId, cToken)))
                    continue;

                var metaInfo = await _dataSetMetaInformationServiceFactory.Create(set).GetMetaInformationAsync(set.Id, cToken);

                if (metaInfo.IsSuccess)
                    dataSetMetaInformationModel.Data.Add(new ApplicationDataSetsMetaInformationDto()
                    {
                        DataSetId = set.Id,
                        RowCount = metaInfo.Result.Table.RowCount,
                        FieldsCount = metaInfo.Result.Table.FieldsCount,
                    });
            }

            return OperationResult.Success(dataSetMetaInformationModel);
        }
    }
}
