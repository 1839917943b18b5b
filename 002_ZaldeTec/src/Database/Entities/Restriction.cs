using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// Access restriction of one application. Its user, row and column filters are stored as jsonb
/// documents.
/// </summary>
public sealed class Restriction
{
#nullable disable
    public int Id { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsEnabled { get; set; }


    /// <summary>
    /// На просмотр данных, регулируются входом в систему.<para />
    /// Строки запроса (список сравниваемых значений [NOT?] IN) например:<br/>[[that_column], [NOT?]IN, [value1], [value2]]<br/>
    /// Join - (AND|OR|AND-NOT|OR-NOT)
    /// </summary>
    [Column(TypeName = "jsonb")]
    public IEnumerable<SecurityFilter> UserFilter { get; set; }

    /// <summary>
    /// Фильтры строк.<para/>
    /// </summary>
    [Column(TypeName = "jsonb")]
    public IEnumerable<DataConfigItem> RlsFilter { get; set; }

    /// <summary>
    /// Фильтры, скрывающие столбцы.<para/>
    /// </summary>
    [Column(TypeName = "jsonb")]
    public IEnumerable<DataConfigItem> OmitFilter { get; set; }

    /// <summary>
    /// These audit fields are nullable here, unlike the required DateCreated on SecurityRule.
    /// </summary>
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public string CreatedBy { get; set; }
    public string ModifiedBy { get; set; }


    /// <summary>
    /// Obsolete with the error flag set, so any code that still reads or writes IsLocked fails to
    /// compile.
    /// </summary>
    [Obsolete("Удалить в 1.35", true)]
    public bool IsLocked { get; set; }
}
