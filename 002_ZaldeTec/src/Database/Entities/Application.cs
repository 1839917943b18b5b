/*
 * Entity for an application: a named item placed in a Directory and owned by a user through
 * OwnerId. It links to groups, dashboards, data sources, data sets, expression references, filter
 * bookmarks and visualizations. Filter and graph settings are stored as jsonb, and the graph
 * settings are kept as raw JsonDocument values. Several members carry Obsolete attributes that
 * name their replacements. ModelApplication derives from this class without adding members.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Database.Entities;

public class Application : IResourceWithOwner<int>
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Initialised with a fresh Guid whenever an instance is created, so a new application gets a
    /// distinct ExternalId unless another value is assigned.
    /// </summary>
    public Guid ExternalId { get; set; } = Guid.NewGuid();
    [Required] public string Name { get; set; }
    public string Description { get; set; }
    public byte[]? Icon { get; set; }
    public int DirectoryId { get; set; }
    public Directory? Directory { get; set; }

    [Column(TypeName = "jsonb")]
    [Obsolete(
        "Использовать DimensionFilter в связке с ApplicationFilter через сервис IApplicationFilterService.GetApplicationFiltersAsync")]
    public List<List<DataConfigItem>>? AppliedFiltersTyped { get; set; }

    /// <summary>
    /// Exposed as an untyped JsonDocument, so this entity imposes no schema on the stored graph
    /// configuration.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public JsonDocument? FlatGraphConfigs { get; set; }

    [Obsolete("Использовать FlatGraphConfigs")]
    [Column(TypeName = "jsonb")]
    public JsonDocument? GraphConfigsTyped { get; set; }

    public List<ApplicationGroup> ApplicationGroups { get; set; }
    public List<Dashboard> Dashboards { get; set; }
    public List<ApplicationDataSource> ApplicationDataSources { get; set; }
    public List<ApplicationDataSet> ApplicationDataSets { get; set; }

    [Obsolete("Разбито на Expression и ExpressionApplicationReference")]
    public List<ApplicationFormula>? ApplicationFormulas { get; set; }

    public List<ExpressionApplicationReference>? ExpressionApplicationReferences { get; set; }

    public List<FilterBookmark>? FilterBookmarks { get; set; }
    public int DatasourceId { get; set; }

    /// <summary>
    /// The Obsolete attribute points to OriginalExternalId, the nullable Guid counterpart declared
    /// next.
    /// </summary>
    [Obsolete("Использовать OriginalExternalId.")]
    public int OriginalId { get; set; }
    public Guid? OriginalExternalId { get; set; }
    public string OwnerId { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public DateTime? DatePublished { get; set; }
    public string? CreatedBy { get; set; }
    public string? ModifiedBy { get; set; }
    public ICollection<Visualization> Visualizations { get; set; }
    public ApplicationViewSettings ViewSettings { get; set; }
    public ZaldeTecUser Owner { get; set; }

    /// <summary>
    /// Есть флаг конвертации приложения с использованием нового конструктора запросов
    /// </summary>
    public bool UsedNewQueryBuilder { get; set; }

    public ModelState ModelState { get; set; }

    public ApplicationStatusEnum Status { get; set; }
}
