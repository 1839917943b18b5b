using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
using System.Collections.Generic;

namespace ZaldeTec.Repositories.RepositoryModel;

/// <summary>
/// Record equality compares Values by list reference, not by its strings, so two filters holding
/// equal values in separate lists are unequal, and a copy made with "with" shares the same list.
/// </summary>
public sealed record DimensionFilterRepositoryModel : IRepositoryModel<int>
{
    /// <summary>
    /// Идентификатор. Не обязателен
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Необходим для связи и для проверяя на наличии фильтра для этой колонки
    /// </summary>
    public int DataSetFieldId { get; set; }

    /// <summary>
    /// Тип фильтра
    /// </summary>
    public FilterType FilterType { get; set; }

    /// <summary>
    /// Название для данного фильтра
    /// </summary>
    public string FilterTitle { get; set; }

    /// <summary>
    /// Значения
    /// </summary>
    public List<string> Values { get; set; }

    /// <summary>
    /// Является ли данный фильтр удалённым по которому работает Soft Delete
    /// </summary>
    public bool IsDeleted { get; set; }
}
