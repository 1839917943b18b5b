/*
 * Collects field and row counts for an application's data sets, but only after checking that each
 * set belongs to that application and that the current user may see it.
 * GetDataSetMetaInformationAsync handles one entry from EtlTables and branches on its runtime
 * type. An ordinary DataSet must be linked through ApplicationDataSets and pass the
 * meta-information and restriction checks. A SectionAccessTable must be the application's own
 * table and pass a Read check on the application. GetApplicationDataSetsMetaInformation builds a
 * list, putting the section access table first when readable and then the linked data sets. Both
 * methods turn the public app Guid into the internal id through the repository and let the factory
 * pick a meta-information service by entity type.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.Infrastructure.Factories.MetaInformation;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Etl;
using ZaldeTec.ViewModels;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services.Etl
{
    public sealed class MetaInfoService : IMetaInfoService
    {
        /// <summary>
        /// Queried directly for EtlTables and ApplicationDataSets; the other checks go through the
        /// injected services.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;

        private readonly ISectionAccessTablesService _sectionAccessTablesService;
        private readonly IRestrictionsService _restrictionsService;
        private readonly IDataSetMetaInformationServiceFactory _dataSetMetaInformationServiceFactory;
        private readonly IApplicationRepository _appRepo;
        private readonly IAccessCheckerFacade _accessCheckerFacade;
        private readonly IUsersService _usersService;

        public MetaInfoService(
            ZaldeTecDatabaseContext db,
            ISectionAccessTablesService sectionAccessTablesService,
            IRestrictionsService restrictionsService,
            IDataSetMetaInformationServiceFactory dataSetMetaInformationServiceFactory,
            IApplicationRepository appRepo,
            IAccessCheckerFacade accessCheckerFacade,
            IUsersService usersService
        )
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
        /// Returns NotFound when the entry is missing or not tied to appId, AccessDenied or Error
        /// from the access checks, and otherwise whatever the factory-chosen service returns for
        /// dataSetId.
        /// </summary>
        public async Task<IOperationResult<DataSetMetaInformationDTO>> GetDataSetMetaInformationAsync(int dataSetId, Guid appId, CancellationToken cToken = default)
        {
            var dataset = await _db.EtlTables.FirstOrDefaultAsync(set => set.Id == dataSetId, cToken);

            // Branches on the runtime type of the loaded entity. The null case comes first, so the
            // factory call at the end never receives null.
            switch (dataset) 
            {
                case null:
                    return OperationResult.NotFound<DataSetMetaInformationDTO>();
                case DataSet:
                    var dataSetAppId = await _appRepo.GetAppInternalIdAsync(appId, cToken);

                    // Membership is matched on the internal application id, so the Guid must be
                    // converted first; the navigation to DataSet is null-checked before its Id is
                    // compared.
                    var belongsToApp = await _db.ApplicationDataSets.AnyAsync(
                        set => set.ApplicationId == dataSetAppId && set.DataSet != null && set.DataSet.Id == dataSetId, cToken);

                    if (!belongsToApp)
                        return OperationResult.NotFound<DataSetMetaInformationDTO>();

                    // No table is passed here. Exception maps to Error and AccessDenied to
                    // AccessDenied. Any other status leaves the switch and the metadata is loaded.
                    var hasAccess = await _sectionAccessTablesService.CurrentUserHasAccessToMetaInformationAsync(appId, null, cToken);
                    switch (hasAccess.Status) 
                    {
                        case StatusOperation.Exception:
                            return OperationResult.Error<DataSetMetaInformationDTO>(hasAccess.Exception);
                        case StatusOperation.AccessDenied:
                            return OperationResult.AccessDenied<DataSetMetaInformationDTO>();
                        case StatusOperation.NotFound:
                            
                        
                            // Only on a NotFound status is the restriction service asked. If an RL
                            // omit exists on this data set for appId, access is denied; otherwise
                            // the metadata is loaded.
                            if(await _restrictionsService.ExistRLsOmitOnDataSetAsync(dataSetId, appId, cToken)) 
                                return  OperationResult.AccessDenied<DataSetMetaInformationDTO>();

                            break;
                    }
                    break; 
                case SectionAccessTable {}:
                    var internalAppId =  await _appRepo.GetAppInternalIdAsync(appId, cToken);

                    var appSct = await _sectionAccessTablesService.GetAsync(internalAppId, cToken);

                    // The table must be the one the application owns. A failed lookup or a
                    // different id, for example asking for table 12 when the app's table is 9,
                    // yields NotFound.
                    if (appSct.Status != StatusOperation.Success || appSct.Result.Id != dataSetId)
                        return OperationResult.NotFound<DataSetMetaInformationDTO>();

                    // Access to a section access table rests on Read permission for the
                    // Application entity with this internal id.
                    var hasAccessSct = await _accessCheckerFacade.CheckAsync<Application, int>(internalAppId, AllowOperationType.Read, cToken);
  
                    if (!hasAccessSct)
                        return OperationResult.AccessDenied<DataSetMetaInformationDTO>();
                    
                    break;
            }
            return await _dataSetMetaInformationServiceFactory.Create(dataset).GetMetaInformationAsync(dataSetId, cToken);
        }


        /// <summary>
        /// Always returns Success. Entries whose metadata lookup fails, or that the checks exclude,
        /// are left out, so the list can be empty.
        /// </summary>
        public async Task<IOperationResult<ApplicationDataSetsMetaInformationViewModel>> GetApplicationDataSetsMetaInformation(Guid appId, CancellationToken cToken = default)
        {
            var internalAppId =  await _appRepo.GetAppInternalIdAsync(appId, cToken);
            
            var viewModel = new ApplicationDataSetsMetaInformationViewModel();


            // This status is kept and read again in the loop below to decide whether restrictions
            // apply.
            var sctAccess = await _sectionAccessTablesService.GetAsync(internalAppId, cToken);

            if (sctAccess.Status == StatusOperation.Success)
            {
                var sct = sctAccess.Result;

                var hasAccess = await _accessCheckerFacade.CheckAsync<Application, int>(internalAppId, AllowOperationType.Read, cToken);

                if (hasAccess)
                {
                    // The new, empty SectionAccessTable only selects the service type; the real
                    // table id comes from sct.
                    var metaDatasetAccess =
                        await _dataSetMetaInformationServiceFactory.Create(new SectionAccessTable())
                            .GetMetaInformationAsync(sct.Id, cToken);

                    if (metaDatasetAccess.IsSuccess)
                        viewModel.Data.Add(new ApplicationDataSetsMetaInformationDto()
                        {
                            DataSetId = sct.Id,
                            FieldsCount = metaDatasetAccess.Result.Table.FieldsCount,
                            RowCount = metaDatasetAccess.Result.Table.RowCount
                        });
                }

                // On Exception or AccessDenied the method returns at once with at most the section
                // access table entry, skipping all linked data sets.
                var hasAccessToSctMi = await _sectionAccessTablesService.CurrentUserHasAccessToMetaInformationAsync(appId, sct, cToken);

                switch (hasAccessToSctMi.Status)
                {
                    case StatusOperation.Exception:
                    case StatusOperation.AccessDenied:

                        return OperationResult.Success(viewModel);
                }
            }


            // Links without a data set are filtered out in the query, so the loop sees only
            // non-null sets.
            var dataSets = await _db.ApplicationDataSets.Where(set => set.ApplicationId == internalAppId && set.DataSet != null).Select(set => set.DataSet).ToListAsync(cToken);
                
            foreach (var set in dataSets) 
            {
                // Restrictions are consulted only when the app has no section access table
                // (NotFound). With a table present the && short-circuits and every linked set is
                // included; with NotFound, a set with an RL omit for appId is skipped.
                if (!(sctAccess.Status == StatusOperation.NotFound && await _restrictionsService.ExistRLsOmitOnDataSetAsync(set.Id, appId, cToken))) 
                { 
                    var metaDatasetAccess = await _dataSetMetaInformationServiceFactory.Create(set).GetMetaInformationAsync(set.Id, cToken);

                    if(metaDatasetAccess.IsSuccess)
                        viewModel.Data.Add(new ApplicationDataSetsMetaInformationDto() 
                        {
                            DataSetId = set.Id,
                            FieldsCount = metaDatasetAccess.Result.Table.FieldsCount,
                            RowCount = metaDatasetAccess.Result.Table.RowCount
                        }); 
                }
            }
            
            return OperationResult.Success(viewModel);
        }
    }
}
