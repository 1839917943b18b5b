/*
 * Converts a relationship between dimension filters into its export view through the injected
 * AutoMapper configuration, without any adjustment after mapping.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using DimensionFilterRelationship = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.DimensionFilterRelationship;
using DimensionFilterRelationshipExportView = ZaldeTec.ViewModels.Application.AppExportModels.DimensionFilterRelationshipExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;

public static class DimensionFilterRelationshipExportExtensions
{
    /// <summary>
    /// The view is whatever the mapping profile for these two types yields, so new properties need
    /// a profile update to appear.
    /// </summary>
    public static DimensionFilterRelationshipExportView Export(this DimensionFilterRelationship relationship, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<DimensionFilterRelationshipExportView>(relationship);

        return exportView;
    }
}
