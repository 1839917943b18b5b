/*
 * Pivot settings for a field: a required sort, whether it applies to rows or columns, a key, and a
 * column stack.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.FieldDataSettings;

public sealed class DashboardItemFieldPivotDataSettings: DashboardItemFieldBaseDataSettings
{
    public int SortId { get; set; }
    public DashboardItemSort Sort { get; set; }
	
    public RowOrColumnType ApplyFor { get; set; }
    public string Key { get; set; }

    /// <summary>
    /// Stored as a PostgreSQL jsonb array of strings rather than in a separate table.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<string> SortingColumnStack { get; set; }
}
