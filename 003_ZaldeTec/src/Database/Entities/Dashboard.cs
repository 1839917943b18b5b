/*
 * Entity Framework entity for the dashboards table; it is soft-deletable and belongs to an
 * application through ApplicationId. Bookmarks are stored as JSON text: the unmapped Bookmarks
 * list is what code edits, and BookmarksJson converts it to and from the column. It also holds
 * settings for handling missing parameters and filters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Interfaces;

namespace ZaldeTec.Database.Entities;

[Table("dashboards")]
public class Dashboard : ISoftDeleteEntity, IApplicationOwned
{
    /// <summary>
    ///     PK.
    /// </summary>
    [Column("id")]
    public int Id { get; set; }

    [Column("is_deleted")] public bool IsDeleted { get; set; }

    [Column("owner_id")]
    [Required]
    public string? OwnerId { get; set; }

    [Column("name")] public string? Name { get; set; }

    [Column("description")] public string? Description { get; set; }

    [Column("version")] public int? Version { get; set; }

    // Возможность не показывать диаграмму при равенстве агрегатов
    [Column("hide_empty_aggregate")] public bool? HideEmptyAggregate { get; set; }

    [Column("icon", TypeName = "bytea")] public byte[]? Icon { get; set; }

    [Column("create_date")] public DateTime CreateDate { get; set; }

    [Column("update_date")] public DateTime UpdateDate { get; set; }

    [Column("theme")] public EchartsTheme? ChartsTheme { get; set; }

    [Column("sort_order")] public int? SortOrder { get; set; }

    /// <summary>
    /// The getter serializes Bookmarks on every read, and the setter replaces Bookmarks with a
    /// freshly deserialized list. A null value maps to null in both directions.
    /// </summary>
    [Column("bookmarks", TypeName = "text")]
    public string? BookmarksJson
    {
        get => Bookmarks != null ? JsonSerializer.Serialize(Bookmarks) : null;
        set => Bookmarks = value != null ? JsonSerializer.Deserialize<List<ChartBookmark>>(value) : null;
    }

    [NotMapped] public List<ChartBookmark>? Bookmarks { get; set; }

    /// <summary>
    /// Required, and starts as an empty list, so a new entity never has null tags.
    /// </summary>
    [Column("tags")]
    [Required]
    public List<string> Tags { get; set; } = new();

    [Column("missing_parameter_resolver")]
    public MissingParamResolver? MissingParamResolver { get; set; }

    [Column("missing_param_default_value")]
    public string? MissingParamDefaultValue { get; set; }

    [Column("missing_param_treat_as_error")]
    public bool MissingParamTreatAsError { get; set; }

    [Column("pkey_filter_mode")] public PkeyFilterMode? PkeyFilterMode { get; set; }

    [Column("missing_filter_resolver")] public MissingFilterResolver? MissingFilterResolver { get; set; }

    [Column("missing_filter_default_value")]
    public string? MissingFilterDefaultValue { get; set; }

    [Column("missing_filter_treat_as_error")]
    public bool MissingFilterTreatAsError { get; set; }

    /// <summary>
    /// Foreign key of the owning application; the controller filters dashboards by it when
    /// collecting names within one application.
    /// </summary>
    [Column("application_id")] public int ApplicationId { get; set; }
    public Application? Application { get; set; }
    public List<DashboardItem> Items { get; set; } = new();

    /// <summary>
    /// Excluded from JSON serialization, so serializing a dashboard does not include the owning
    /// user.
    /// </summary>
    [JsonIgnore] public User? Owner { get; set; }
}
