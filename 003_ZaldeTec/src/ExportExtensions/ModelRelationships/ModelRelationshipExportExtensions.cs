/*
 * Exports a model relationship through ApplicationMapper. The alias points at
 * ModelRelationshipBase, so any derived relationship entity uses this single Export method.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ModelRelationship = ZaldeTec.Database.Entities.ModelRelationships.ModelRelationshipBase;
using ModelRelationshipExportView = ZaldeTec.ViewModels.Application.AppExportModels.ModelRelationshipExportView;

namespace ZaldeTec.ExportExtensions.ModelRelationships;

public static class ModelRelationshipExportExtensions
{
    /// <summary>
    /// BaseMapToModelRelationshipExportView receives the entity as its base type, and the IMapper
    /// is not involved.
    /// </summary>
    public static ModelRelationshipExportView Export(this ModelRelationship relationship, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return ApplicationMapper.BaseMapToModelRelationshipExportView(relationship);
    }
}
