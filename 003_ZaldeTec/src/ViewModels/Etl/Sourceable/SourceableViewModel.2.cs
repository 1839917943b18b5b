using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.JsonConverters.Enums;

namespace ZaldeTec.ViewModels.Etl.Sourceable;

/// <summary>
/// виртуальная запись о каталоге
/// </summary>
public sealed class SourceableViewModel
{
    /// <summary>
    /// Идентификатор каталога
    /// </summary>
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    /// <summary>
    /// Тип сущности каталога
    /// </summary>
    [JsonPropertyName("type")]
    [JsonEnumTaggedConverter<SourceableType>("POSTSourceableAPI")]
    public required SourceableType SourceableType { get; init; }

    /// <summary>
    /// Наименование источника
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }
    
    /// <summary>
    /// Описание
    /// </summary>
    [JsonPropertyName("description")]
    public required string? Description { get; init; }

    /// <summary>
    /// Id владельца
    /// </summary>
    [JsonPropertyName("ownerId")]
    public required string OwnerId { get; init; }

    /// <summary>
    /// Имя владельца
    /// </summary>
    [JsonPropertyName("ownerName")]
    public string? OwnerName { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public required DateTime DateCreated { get; init; }

    /// <summary>
    /// Дата последней модификации каталога
    /// </summary>
    [JsonPropertyName("dateModified")]
    public required DateTime? DateModified { get; init; }

    /// <summary>
    /// Данные происходят из непосредственного датасета
    /// </summary>
    [JsonPropertyName("isDirect")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsDirect { get; init; }

    /// <summary>
    /// Тип источника
    /// </summary>
    [JsonPropertyName("dataSourceType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DataSourceType? DatasourceType { get; init; }

    /// <summary>
    /// Идентификатор типа источника
    /// </summary>
    [JsonPropertyName("dataSourceTypeId")]
    public int? DatasourceTypeId => DatasourceType is null ? null : (int)DatasourceType;

    /// <summary>
    /// Категория источника
    /// </summary>
    [JsonPropertyName("dataSourceCategory")]
    public DataSourceCategory? DatasourceCategory { get; init; }
}
