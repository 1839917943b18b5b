using ZaldeTec.Shared.Properties;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets;

/// <summary>
/// Request data set page
/// </summary>
public sealed record ExternalDataSetPageRequest
{
    #region Properties

    /// <summary>
    /// Page number
    /// </summary>
    [Description("Номер страницы")]
    public int? PageNumber { get; init; }

    /// <summary>
    /// Page size
    /// </summary>
    [Description("Размер страницы")]
    public int? PageSize { get; init; }

    /// <summary>
    /// Search text
    /// </summary>
    [Description("Значение для быстрого поиска")]
    [MaxLength(8192, ErrorMessageResourceType = typeof(ValidationErrorResources), ErrorMessageResourceName = nameof(ValidationErrorResources.MaxLengthErrorMessage))]
    public string? SearchText { get; init; }

    /// <summary>
    /// Page sorting
    /// </summary>
    [Description("Набор полей для сортировки")]
    [MaxLength(1, ErrorMessageResourceType = typeof(ValidationErrorResources), ErrorMessageResourceName = nameof(ValidationErrorResources.MaxLengthErrorMessage))]
    public ExternalDataSetPageOrderingRequest[]? Sort { get; init; }

    /// <summary>
    /// Page filters
    /// </summary>
    [Description("Набор фильтров")]
    public ExternalDataSetPageFilterRequest? Filters { get; init; }

    #endregion Properties
}
