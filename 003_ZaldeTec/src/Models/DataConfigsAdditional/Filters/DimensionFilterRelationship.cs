/*
 * Pairs a left and a right dimension filter with a join type, and exports the pair through
 * AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.Filters;

public sealed class DimensionFilterRelationship : IExportable<DimensionFilterRelationshipExportView>
{
    public int Id { get; set; }

    public int LeftFilterId { get; set; }

    public DimensionFilter LeftFilter { get; set; }

    public int RightFilterId { get; set; }

    public DimensionFilter RightFilter { get; set; }

    /// <summary>
    /// Holds the JoinType value that relates LeftFilter to RightFilter.
    /// </summary>
    public JoinType JoinType { get; set; }

    public DimensionFilterRelationshipExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // The map configuration alone shapes the result; settings are passed in but do not change
        // it.
        return mapper.Map<DimensionFilterRelationshipExportView>(this);
    }
}
