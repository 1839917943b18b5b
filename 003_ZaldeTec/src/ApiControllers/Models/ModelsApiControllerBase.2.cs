/*
 * Lists the model relationships of an application identified by its external Guid, and gives
 * derived controllers shared lookup, mapping and error helpers. GetModelRelationships turns the
 * Guid into the internal integer id through the database. It then fetches relationships through
 * the access-checking proxy and maps each one to a view model. It appends the section access table
 * entry when ModelService returns one. Any failed step returns early through
 * HandleUnsuccessfulOperationResult, which turns the operation status into a 403, 404 or 400 error
 * response. The enum Map overloads convert between the view and DTO relationship types and swap
 * the one-to-many direction.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Localizers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Services;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.ViewModels.Relations;
using ModelRelationshipViewType = ZaldeTec.Core.Enums.ModelRelationshipType;
using ModelRelationshipType = ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType;

namespace ZaldeTec.ApiControllers.Models;

public abstract class ModelsApiControllerBase : ControllerBase
{
    protected readonly ZaldeTecDatabaseContext Db;
    protected readonly IStringLocalizer<ModelsApiController> Localizer;
    protected readonly IStringLocalizer<SharedResource> LocalizerShared;
    protected readonly ModelService ModelService;
    protected readonly ModelRelationshipsAccessCheckingServiceProxy ModelRelationshipsService;

    protected ModelsApiControllerBase(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<ModelsApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        ModelService modelService,
        ModelRelationshipsAccessCheckingServiceProxy modelRelationshipsService)
    {
        Db = db;
        Localizer = localizer;
        LocalizerShared = localizerShared;
        ModelService = modelService;
        ModelRelationshipsService = modelRelationshipsService;
    }

    public async Task<IActionResult> GetModelRelationships([FromQuery(Name = "application_id")] Guid applicationId,
        CancellationToken cToken = default)
    {
        var getAppIdOperation = await GetInternalApplicationIdAsync(applicationId, cToken);

        if (!getAppIdOperation.IsSuccess)
        {
            return HandleUnsuccessfulOperationResult(getAppIdOperation);
        }

        var getRelationshipsOperation =
            await ModelRelationshipsService.GetAppModelRelationshipsAsync(getAppIdOperation.Result, cToken);

        if (!getRelationshipsOperation.IsSuccess)
        {
            return HandleUnsuccessfulOperationResult(getRelationshipsOperation);
        }

        // Despite its name, this list holds the mapped view models, and it is materialised so the
        // section access entry can be added afterwards.
        var viewController = getRelationshipsOperation.Result.Select(Map).ToList();

        var sectionAccessTable = await ModelService.GetSectionAccessTableRelationshipAsync(getAppIdOperation.Result,
            cToken);

        // The section access entry is optional, and without it the response holds only the stored
        // relationships, which may be an empty list.
        if (sectionAccessTable is not null)
        {
            viewController.Add(sectionAccessTable);
        }

        return Ok(viewController);
    }

    protected static ModelRelationshipViewModel Map(ModelRelationship source)
    {
        // The direction is reversed here, so a stored ManyToOne relationship is shown as
        // OneToMany.
        var relationType = Map(source.Type);
        return new ModelRelationshipViewModel
        {
            Id = source.Id,
            LeftFieldId = source.LeftField.Id,
            LeftDatasetId = source.LeftField.DataSetId,
            RightFieldId = source.RightField.Id,
            RightDatasetId = source.RightField.DataSetId,
            RelationType = relationType
        };
    }

    /// <summary>
    /// This is the inverse of the overload below: OneToMany becomes ManyToOne and the reverse,
    /// while any unmatched view value yields None.
    /// </summary>
    public static ModelRelationshipType Map(ModelRelationshipViewType source)
    {
        return source switch
        {
            ModelRelationshipViewType.OneToOne => ModelRelationshipType.OneToOne,
            ModelRelationshipViewType.OneToMany => ModelRelationshipType.ManyToOne,
            ModelRelationshipViewType.ManyToOne => ModelRelationshipType.OneToMany,
            _ => ModelRelationshipType.None
        };
    }

    /// <summary>
    /// Any other DTO value, including None, falls back to OneToOne, so None is lost on a round trip
    /// through both overloads.
    /// </summary>
    protected static ModelRelationshipViewType Map(ModelRelationshipType source)
    {
        return source switch
        {
            ModelRelationshipType.OneToOne => ModelRelationshipViewType.OneToOne,
            ModelRelationshipType.ManyToOne => ModelRelationshipViewType.OneToMany,
            ModelRelationshipType.OneToMany => ModelRelationshipViewType.ManyToOne,
            _ => ModelRelationshipViewType.OneToOne
        };
    }

    protected async Task<IOperationResult<int>> GetInternalApplicationIdAsync(Guid externalApplicationId,
        CancellationToken cToken = default)
    {
        // The query reads without change tracking, and FirstOrDefaultAsync yields null when no
        // application has this external id.
        var app = await Db.Applications.AsNoTracking()
            .FirstOrDefaultAsync(a => a.ExternalId == externalApplicationId, cToken);

        // A miss returns NotFound with 0 as its result, so callers must check IsSuccess before
        // they use Result.
        return app is not null
            ? OperationResult.Success(app.Id)
            : OperationResult.NotFound(new ApplicationNotFoundException(externalApplicationId), 0);
    }

    protected IActionResult HandleUnsuccessfulOperationResult(IOperationResult operation)
    {
        string? errorMessage = null;

        // A localizable exception supplies the first-choice message, and the branches below only
        // fill in a default when none was found.
        if (operation.Exception is ILocalizable localizable)
        {
            errorMessage = localizable.GetMessageOrDefault(Localizer, LocalizerShared);
        }

        switch (operation.Status)
        {
            case StatusOperation.AccessDenied:
                // AccessDenied always uses the shared message and replaces any message taken from
                // the exception.
                errorMessage = LocalizerShared["AccessDenied"];
                return ResponseHelper.ErrorResponse(errorMessage, 403);

            case StatusOperation.NotFound:
                errorMessage ??= Localizer["NotFound"];
                return ResponseHelper.ErrorResponse(errorMessage, 404);

            case StatusOperation.Error:
                // This falls back to the raw exception message, so an Error result is expected to
                // carry an exception here.
                errorMessage ??= operation.Exception.Message;
                return ResponseHelper.ErrorResponse(errorMessage, 400);

            default:
                // Any status other than the three above throws, so only failed operations of those
                // kinds should be passed in.
                throw new NotSupportedException($"Operation result with status {operation.Status} cannot be handled.");
        }
    }
}
