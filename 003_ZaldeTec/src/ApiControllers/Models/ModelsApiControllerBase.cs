/*
 * Turns an application's public Guid into its internal integer id, then loads that application's
 * model relationships through an access-checking proxy and maps them into view models. A
 * section-access table relationship is added to the list when one exists. Each step runs inside
 * its own named trace scope. The first unsuccessful operation stops the chain and becomes an HTTP
 * error response. Two Map overloads convert between the core relationship enum and the view-model
 * enum. Derived controllers share the dependencies held in the protected fields, which the
 * constructor sets once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ModelRelationship = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationship;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.ViewModels.Relations;

namespace ZaldeTec.ApiControllers.Models
{
    public abstract class ModelsApiControllerBase : ControllerBase
    {
        protected ModelsApiControllerBase(ZaldeTecDatabaseContext db, IStringLocalizer<ModelsApiController> localizer, IStringLocalizer<SharedResource> localizerShared,
            ModelService modelService, ModelRelationshipsAccessCheckingServiceProxy modelRelationshipsService, ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
        {
            Db = db;
            Localizer = localizer;
            LocalizerShared = localizerShared;
            ModelService = modelService;
            ModelRelationshipsService = modelRelationshipsService;
            TraceEventsLogger = traceEventsLogger;
        }
        protected readonly ZaldeTecDatabaseContext Db;
        protected readonly IStringLocalizer<ModelsApiController> Localizer;
        protected readonly IStringLocalizer<SharedResource> LocalizerShared;
        protected readonly ModelService ModelService;
        protected readonly ModelRelationshipsAccessCheckingServiceProxy ModelRelationshipsService;
        protected readonly ITraceEventsLogger<TraceEventsLog> TraceEventsLogger;

        /// <summary>
        /// The order is fixed because both the relationship load and the section-access lookup take
        /// the internal id. An unknown Guid therefore returns 404 before any relationship query
        /// runs.
        /// </summary>
        public async Task<IActionResult> GetModelRelationships([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
        {
            IOperationResult<int> getAppIdOperation;
            // The using statement has no braces, so the trace scope covers only the single awaited
            // assignment.
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Resolve application for model relationships"))
                getAppIdOperation = await GetInternalApplicationIdAsync(applicationId, cToken);

            if (!getAppIdOperation.IsSuccess)
                return HandleUnsuccessfulOperationResult(getAppIdOperation);
            IOperationResult<IEnumerable<ModelRelationship>> getRelationshipsOperation;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Load model relationships"))
                getRelationshipsOperation = await ModelRelationshipsService.GetAppModelRelationshipsAsync(getAppIdOperation.Result, cToken);
            if (!getRelationshipsOperation.IsSuccess)
                return HandleUnsuccessfulOperationResult(getRelationshipsOperation);

            List<ModelRelationshipViewModel> result;
            using (TraceEventsLogger.DeriveTraceEventsLogScope("Build model relationships response"))
            {
                result = getRelationshipsOperation.Result
                    .Select(Map)
                    .ToList();
                // The section-access relationship is appended after the mapped ones, so when
                // present it is always the last item. A null result adds nothing.
                var modelRelTableRel = await ModelService.GetSectionAccessTableRelationshipAsync(getAppIdOperation.Result, cToken);
                if (modelRelTableRel != null)
                    result.Add(modelRelTableRel);
            }

            return Ok(result);
        }

        /// <summary>
        /// Reads Id and DataSetId from both LeftField and RightField, so each relationship must
        /// have both fields set.
        /// </summary>
        protected static ModelRelationshipViewModel Map(ModelRelationship source)
        {
            var relType = Map(source.Type);
            return new ModelRelationshipViewModel()
            {
                Id = source.Id,
                LeftFieldId = source.LeftField.Id,
                LeftDatasetId = source.LeftField.DataSetId,
                RightFieldId = source.RightField.Id,
                RightDatasetId = source.RightField.DataSetId,
                RelationType = relType,
            };
        }

        /// <summary>
        /// Any core value other than the three named kinds maps to None.
        /// </summary>
        public static ModelRelationshipType Map(Core.Enums.ModelRelationshipType source)
            => source switch
            {
                Core.Enums.ModelRelationshipType.OneToOne => ModelRelationshipType.OneToOne,
                Core.Enums.ModelRelationshipType.ManyToOne => ModelRelationshipType.ManyToOne,
                Core.Enums.ModelRelationshipType.OneToMany => ModelRelationshipType.OneToMany,
                _ => ModelRelationshipType.None,
            };
        /// <summary>
        /// Values other than the three named kinds, None included, fall back to OneToOne. For
        /// example, a core value outside the three maps to None here in the other overload, and
        /// mapping it back gives OneToOne.
        /// </summary>
        protected static Core.Enums.ModelRelationshipType Map(ModelRelationshipType source)
            => source switch
            {
                ModelRelationshipType.OneToOne => Core.Enums.ModelRelationshipType.OneToOne,
                ModelRelationshipType.ManyToOne => Core.Enums.ModelRelationshipType.ManyToOne,
                ModelRelationshipType.OneToMany => Core.Enums.ModelRelationshipType.OneToMany,
                _ => Core.Enums.ModelRelationshipType.OneToOne,
            };

        protected async Task<IOperationResult<int>> GetInternalApplicationIdAsync(Guid externalApplicationId, CancellationToken cToken = default)
        {
            // The entity is read only for its Id, so change tracking is skipped. When no
            // application has that ExternalId the result is null, which produces NotFound with an
            // ApplicationNotFoundException.
            var internalAppId = await Db.Applications.AsNoTracking()
              .FirstOrDefaultAsync(a => a.ExternalId == externalApplicationId, cToken);
            return internalAppId == null
                ? OperationResult.NotFound<int>(new ApplicationNotFoundException(externalApplicationId))
                : OperationResult.Success(internalAppId.Id);
        }

        /// <summary>
        /// A localizable exception's message is preferred. Otherwise NotFound falls back to the
        /// localized "NotFound" text and Exception falls back to the raw exception message.
        /// </summary>
        protected IActionResult HandleUnsuccessfulOperationResult(IOperationResult operation)
        {
            string message = null;
            if (operation.Exception is Core.Interfaces.Localizers.ILocalizable localizableException)
            {
                message = localizableException.GetMessageOrDefault(Localizer, LocalizerShared);
            }

            // AccessDenied always uses the shared text and ignores any exception message. A
            // BusinessException gives 400 and other exceptions give 500. Success or any other
            // status throws NotSupportedException, so callers must pass only failed results.
            return operation.Status switch
            {
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(LocalizerShared["AccessDenied"], 403),
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(message ?? Localizer["NotFound"], 404),
                StatusOperation.Exception => ResponseHelper.ErrorResponse(message ?? operation.Exception.Message,
                    operation.Exception is Core.Exceptions.BusinessException ? 400 : 500),
                _ => throw new NotSupportedException($"Operation result with status {operation.Status} cannot be handled."),
            };
        }
    }
}
