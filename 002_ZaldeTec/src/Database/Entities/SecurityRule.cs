using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// Правило доступа.
/// </summary>
[DebuggerDisplay("Id = {Id}; Name = {Name}; ResourceType = {ResourceType}")]
public sealed class SecurityRule
{
#nullable disable
#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.

    /// <summary>Идентификатор правила.</summary>
    [Key]
    public int Id { get; set; }

    /// <summary>Название правила.</summary>
    public string Name { get; set; }

    /// <summary>Описание правила.</summary>
    public string Description { get; set; }

    /// <summary>Тип ресурса, к которому применяется данное правило.</summary>
    public ResourceType ResourceType { get; set; }

    /// <summary>
    /// EF Core stores enums as their integer value by default. Reordering or inserting
    /// SecurityRuleType members therefore changes what existing rows mean.
    /// </summary>
    public SecurityRuleType SecurityRuleType { get; set; }


    /// <summary>Фильтры по ресурсам (список сравниваемых значений [NOT?] IN)</summary>
    [Column(TypeName = "jsonb")]
    public List<SecurityFilter> ResourceFilter { get; set; }

    /// <summary>Фильтры по пользователям (список сравниваемых значений [NOT?] IN)</summary>
    [Column(TypeName = "jsonb")]
    public List<SecurityFilter> UserFilter { get; set; }

    /// <summary>Разрешить операции/действия с ресурсами.</summary>
    [Column(TypeName = "jsonb")]
    [JsonPropertyName("modifiers")]
    public List<AllowOperationType> AllowOperations { get; set; }

    /// <summary>Включено? Выключенные правила не применяются.</summary>
    public bool Enable { get; set; }

    /// <summary>Дата добавления правила.</summary>
    public DateTime DateCreated { get; set; }

    /// <summary>Дата последнего изменения правила.</summary>
    public DateTime? DateModified { get; set; }

    /// <summary>Идентификатор пользователя, сделавший последнее изменение правила.</summary>
    public string ModifiedBy { get; set; }

    /// <summary>
    /// Kept separate from Enable. A rule can be enabled and deleted at the same time, so both flags
    /// need checking.
    /// </summary>
    public bool IsDeleted { get; set; }


#pragma warning restore CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
}
