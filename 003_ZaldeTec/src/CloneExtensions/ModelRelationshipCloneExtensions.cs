/*
 * Copies model relationship entities into new instances without the source's key. The concrete
 * overload maps every member but Id through a same-type AutoMapper map. The base overload picks a
 * new object by runtime type and copies the shared members.
 */
using System;

using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ModelRelationships;

namespace ZaldeTec.CloneExtensions;

public static class ModelRelationshipCloneExtensions
{
    public static ModelRelationship Clone(this ModelRelationship modelRelationship)
    {
        // A new mapper configuration is built on each call; ignoring Id leaves the copy's key at
        // its constructor default.
        var config = new AutoMapper.MapperConfiguration(cfg =>
        {
            cfg.CreateMap<ModelRelationship, ModelRelationship>()
               .ForMember(
                    x => x.Id,
                    opt => opt.Ignore());
        });

        return config.CreateMapper().Map<ModelRelationship>(modelRelationship);
    }

    public static ModelRelationshipBase Clone(this ModelRelationshipBase modelRelationship)
    {
        ArgumentNullException.ThrowIfNull(modelRelationship);

        ModelRelationshipBase result = null;
        // Both shadow kinds yield a ModelRelationshipShadowPreview, only a raw relationship keeps
        // its relationship type, and any other subtype throws.
        if (modelRelationship is ModelRelationshipShadow)
            result = new ModelRelationshipShadowPreview();
        else if (modelRelationship is ModelRelationshipShadowPreview)
            result = new ModelRelationshipShadowPreview();
        else if (modelRelationship is ModelRelationshipRaw srcMRaw)
        {
            result = new ModelRelationshipRaw
            {
                ModelRelationshipType = srcMRaw.ModelRelationshipType
            };
        }
        else
            throw new NotSupportedException();

        result.Id = 0;

        result.ApplicationId = modelRelationship.ApplicationId;        
        // Navigation objects are assigned by reference, so the copy shares the source's
        // Application and field instances.
        result.Application = modelRelationship.Application;

        result.LeftFieldId = modelRelationship.LeftFieldId;
        result.LeftField = modelRelationship.LeftField;

        result.RightFieldId = modelRelationship.RightFieldId;
        result.RightField = modelRelationship.RightField;

        return result;
    }

}
