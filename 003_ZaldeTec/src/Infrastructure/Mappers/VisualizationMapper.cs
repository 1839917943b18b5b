/*
 * Converts visualizations between the request, the entity, the repository model and two outbound
 * shapes. Graph types travel as integer ids in the request and responses and are cast to and from
 * the GraphType enum. The entity and the repository model map field for field in both directions.
 * UpdateFromVisualization copies the editable and modification fields onto a target while keeping
 * its Id, owner and creation date.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Visualization;
namespace ZaldeTec.Infrastructure.Mappers;

public static class VisualizationMapper
{
    public static Visualization MapToVisualization(this VisualizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An id with no matching GraphType member is cast without error and kept as that raw
        // value. Id, owner and dates are not set here and stay at their defaults.
        var result = new Visualization
        {
            Name = request.Name,
            Description = request.Description,
            Icon = request.Icon,
            Code = request.Code,
            MeasuresCount = request.MeasuresCount,
            HasSeries = request.HasSeries,
            GraphType = (GraphType)request.GraphTypeId
        };

        return result;
    }


    public static VisualizationResponse MapToVisualizationResponse(this Visualization entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // DateModified is converted to local time, and a null date stays null.
        return new VisualizationResponse
        {
            Id = entity.Id,
            Name = entity.Name,
            Description = entity.Description,
            Icon = entity.Icon,
            Code = entity.Code,
            MeasuresCount = entity.MeasuresCount,
            HasSeries = entity.HasSeries,
            GraphTypeId = (int)entity.GraphType,
            OwnerId = entity.OwnerId,
            DateModified = entity.DateModified?.ToLocalTime()
        };
    }

    public static PagedList<VisualizationResponse> MapToVisualizationResponseList(this PagedList<Visualization> list)
    {
        ArgumentNullException.ThrowIfNull(list);

        // Each item is projected with MapToVisualizationResponse, so items in a page have the same
        // shape as a single response.
        return list.Map(x => x.MapToVisualizationResponse());
    }

    public static VisualizationViewModel MapToVisualizationViewModel(this Visualization entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // A lighter shape than VisualizationResponse: it has no measure count, series flag, owner
        // or modification date.
        return new VisualizationViewModel
        {
            Id = entity.Id,
            Name = entity.Name,
            Description = entity.Description,
            Icon = entity.Icon,
            Code = entity.Code,
            GraphTypeId = (int)entity.GraphType
        };
    }

    /// <summary>
    /// Copies onto the target in place; Id, OwnerId and DateCreated are not touched, so the target
    /// keeps its identity and creation record.
    /// </summary>
    public static void UpdateFromVisualization(this Visualization target, Visualization source)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);

        target.Name = source.Name;
        target.Description = source.Description;
        target.Icon = source.Icon;
        target.Code = source.Code;
        target.MeasuresCount = source.MeasuresCount;
        target.HasSeries = source.HasSeries;
        target.GraphType = source.GraphType;
        target.ModifiedBy = source.ModifiedBy;
        target.DateModified = source.DateModified;
    }

    /// <summary>
    /// Mirrors MapToVisualizationRepositoryModel field for field, so a property added to one should
    /// be added to the other.
    /// </summary>
    public static Visualization MapToVisualizationEntity(this VisualizationRepositoryModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        return new Visualization
        {
            Id = model.Id,
            Name = model.Name,
            Description = model.Description,
            Icon = model.Icon,
            Code = model.Code,
            MeasuresCount = model.MeasuresCount,
            HasSeries = model.HasSeries,
            GraphType = model.GraphType,
            OwnerId = model.OwnerId,
            ModifiedBy = model.ModifiedBy,
            DateModified = model.DateModified,
            DateCreated = model.DateCreated
        };
    }

    public static VisualizationRepositoryModel MapToVisualizationRepositoryModel(this Visualization entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        return new VisualizationRepositoryModel
        {
            Id = entity.Id,
            Name = entity.Name,
            Description = entity.Description,
            Icon = entity.Icon,
            Code = entity.Code,
            MeasuresCount = entity.MeasuresCount,
            HasSeries = entity.HasSeries,
            GraphType = entity.GraphType,
            OwnerId = entity.OwnerId,
            ModifiedBy = entity.ModifiedBy,
            DateModified = entity.DateModified,
            DateCreated = entity.DateCreated
        };
    }
}
