/*
 * Filters one data set field by a type and a list of values kept in a jsonb column, and adds a
 * computed deleted flag that is not saved.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.Filters;

public sealed class DimensionFilter : IExportable<DimensionFilterExportView>
{
    public int Id { get; set; }

    [Required]
    public int DataSetFieldId { get; set; }

    public DataSetField DataSetField { get; set; }

    [Required]
    public FilterType Type { get; set; }

    [Column(TypeName = "jsonb")]
    public List<string> Values { get; set; }

    /// <summary>
    /// The flag is true only for a DynamicLocalFilter whose Values is null or empty. A
    /// DynamicLocalFilter with no values counts as deleted, and a filter of any other type never
    /// does, even when it is empty.
    /// </summary>
    [NotMapped]
    public bool IsDeleted => Values is null or { Count: 0 } && Type is FilterType.DynamicLocalFilter;

    public DimensionFilterExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        return BasicCommonMapper.MapToDimensionFilterExportView(this);
    }
}
