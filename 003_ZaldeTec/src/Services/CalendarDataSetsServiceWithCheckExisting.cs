/*
 * Puts a lookup in front of calendar creation: the inherited context is queried for a calendar
 * data set with the requested name before the inherited creation logic runs. The constructor only
 * forwards its dependencies to CalendarDataSetsService, so all other behaviour and state come from
 * the base class.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.MetaInformationDTOs.ConcreteMetaInformationDTOs;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Field;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Etl;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.MetaInformation;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using System.Security.Claims;
using ZaldeTec.ApiControllers.DataSets;
using DbContext = ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext;

namespace ZaldeTec.Services
{
    /// <summary>
    /// The calendar service behind ICalendarDataSetsService (data set replacement, application import).
    /// Creating a calendar under a full name that a calendar data set already carries returns that
    /// data set, with its fields and parameters, instead of failing on the name; any other name goes
    /// to CalendarDataSetsService, which still refuses a name that a non-calendar data set holds.
    /// </summary>
    public sealed class CalendarDataSetsServiceWithCheckExisting : CalendarDataSetsService
    {
        /// <summary>
        /// Passes every dependency to the base constructor in the same order. The class keeps no
        /// fields of its own.
        /// </summary>
        public CalendarDataSetsServiceWithCheckExisting(
            DbContext db,
            IDataHandlersService dataHandlersService,
            IQueryDataService queryDataService,
            IDwhService dwhService,
            IAccessCheckerFacade accessCheckerFacade,
            IStorableMetaInformationService<DataSetMetaInformationDTO> dataSetMetaInformationService,
            IModifyExpressionService modifyExpressionService,
            IUsersService usersService,
            IAuditService auditService,
            IApplicationDataContainer applicationDataContainer,
            IPublisherFactory publisherFactory,
            IOptions<DatabaseSettings> databaseSettings,
            ILogger<CalendarDataSetsService> logger,
            IStringLocalizer<SharedResource> localizer,
            IStringLocalizer<DataSetsApiController> dataSetLocalizer,
            IDwhSchemasProvider dwhSchemasProvider,
            IDataTransferJobsInfosService dataTransferJobsInfosService,
            IMapper mapper)
            : base(db, dataHandlersService, queryDataService, dwhService, accessCheckerFacade,
                dataSetMetaInformationService, modifyExpressionService, usersService, auditService,
                applicationDataContainer, publisherFactory, databaseSettings, logger, localizer,
                dataSetLocalizer, dwhSchemasProvider, dataTransferJobsInfosService, mapper)
        {
        }

        /// <summary>
        /// When a match exists, calendarInput and userId are not used. The stored data set is
        /// returned as it is, without checking that its calendar settings match the input, and
        /// nothing is saved. For example, asking twice for the same name gives back the data set
        /// made by the first call.
        /// </summary>
        public override async Task<DataSet> CreateCalendarAsync(CalendarViewModel calendarInput, string calendarName, string userId, CancellationToken cToken)
        {
            // Both name and type must match, so a data set of another type with this name is not
            // returned here and is left to the base creation. Fields and Parameters are included
            // so the returned entity carries them.
            var existingCalendar = await _db.DataSets
                .Include(s => s.Fields)
                .Include(s => s.Parameters)
                .FirstOrDefaultAsync(s => s.Name == calendarName && s.Type == EtlTableType.Calendar, cToken);

            // A null lookup result falls through to the base creation with the same arguments and
            // token.
            return existingCalendar ?? await base.CreateCalendarAsync(calendarInput, calendarName, userId, cToken);
        }
    }
}
