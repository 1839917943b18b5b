using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel.SectionAccess;

public sealed record SectionAccessTableRelationshipRepositoryModel : IEntity<int>
{
    /// <summary>
    /// Only Id has a setter, so it can be filled after creation; the other members are fixed at
    /// initialization.
    /// </summary>
    public int Id { get; set; }

    public required int SectionAccessTableId { get; init; }

    public required int RelatedFieldId { get; init; }

    public required int ReductionFieldId { get; init; }

    /// <summary>
    /// Not required, so it may be left null when the record is created.
    /// </summary>
    public int? DataSetId { get; init; }

    public required ReductionFieldPosition ReductionFieldPosition { get; init; }
}

public sealed record SectionAccessTableLoadSchedulerRepositoryModel
{
    public string? CronExpression { get; init; }
    public string? TimeZone { get; init; }
    /// <summary>
    /// Defaults to false when left unset.
    /// </summary>
    public bool IsEnabled { get; init; }
}

public sealed record SectionAccessTableParameterRepositoryModel
{
    public string Name { get; set; }
    public string Value { get; set; }
}

/// <summary>
///     Репозиторий модель для хранения информации о поле таблицы скрипта Section Access.
/// </summary>
public sealed record SectionAccessTableFieldRepositoryModel
{
    public int Id { get; init; }

    /// <summary>
    ///     Название столбца, как в БД на источнике.
    /// </summary>
    public string ColumnName { get; init; }

    /// <summary>
    ///     Название столбца в скрипте.
    /// </summary>
    public string ColumnAlias { get; init; }

    /// <summary>
    /// Тип текущего поля. 
    /// </summary>
    public DataSetFieldDataType DataType { get; init; }

    public int EtlTableId { get; init; }
}
