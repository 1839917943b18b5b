/*
 * Defines the JSON shape of an exported application and its application filters, and rebuilds new
 * entities from them on import. ApplicationExportView carries the application's own fields
 * alongside lists of bookmarks, filters, dashboards, expression references and bookmark links. Its
 * Import copies only the application's own scalar fields and starts bookmarks and dashboards as
 * empty collections, so none of those lists are read there. ApplicationFilterExportView.Import
 * uses the mapper to turn its nested filter into a DimensionFilter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.JsonConverters;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationExportView : IImportable<Database.Entities.Application>
{
    [Required]
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [Required]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("icon")]
    [JsonConverter(typeof(NullableByteArrayConverter))]
    public byte[] Icon { get; set; }

    [JsonPropertyName("applicationFlatGraphConfigs")]
    public JsonDocument FlatGraphConfigs { get; set; }
    
    [JsonPropertyName("dataSourceId")]
    public int? DatasourceId { get; set; }

    [JsonPropertyName("filterBookmarks")]
    public List<FilterBookmarkExportView> FilterBookmarks { get; set; } = [];

    /// <summary>
    /// The JSON key here is applicationFilterExportViews, not the property name.
    /// </summary>
    [JsonPropertyName("applicationFilterExportViews")]
    public List<ApplicationFilterExportView> ApplicationFilters { get; set; } = [];

    [JsonPropertyName("userFilters")]
    public List<UserFilterExportView> UserFilters { get; set; } = [];

    /// <summary>
    /// Unlike the other lists this one has no initializer, so it stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("dashboards")]
    public List<DashboardExportView> DashboardViews { get; set; }

    [JsonPropertyName("viewSettings")]
    public ApplicationViewSettingsExportView ViewSettings { get; set; }

    [JsonPropertyName("expressionApplicationReferences")]
    public List<ExpressionApplicationReferenceExportView> ExpressionApplicationReferences { get; set; } = [];

    [JsonPropertyName("expressionFieldReferences")]
    public List<ExpressionFieldReferenceExportView> ExpressionFieldReferences { get; set; } = [];

    [JsonPropertyName("nestedExpressionReferences")]
    public List<NestedExpressionReferencesExportView> NestedExpressionReferences { get; set; } = [];
    
    [JsonPropertyName("relationshipsType")]
    public RelationshipTypeUsedInModel RelationshipsType { get; set; }

    [JsonPropertyName("bookmarkLinks")]
    public List<FilterBookmarkLinkExportView> BookmarkLinks { get; set; } = [];

    [JsonPropertyName("usedNewQueryBuilder")]
    public bool UsedNewQueryBuilder { get; set; }

    /// <summary>
    /// Id, DatasourceId, ViewSettings and RelationshipsType are not copied. DateCreated is the
    /// import time in UTC, and ModelState comes from ApplicationHelper according to
    /// UsedNewQueryBuilder.
    /// </summary>
    public Database.Entities.Application Import(IMapper mapper) => new()
    {
        Name = Name,
        Description = Description,
        Icon = Icon,
        FlatGraphConfigs = FlatGraphConfigs,
        FilterBookmarks = [],
        Dashboards = [],
        DateCreated = DateTime.UtcNow,
        UsedNewQueryBuilder = UsedNewQueryBuilder,
        ModelState = ApplicationHelper.GetDefaultModelState(UsedNewQueryBuilder)
    };
}

/// <summary>
/// One filter attached to an exported application, with the filter definition nested as a
/// DimensionFilterExportView.
/// </summary>
public sealed class ApplicationFilterExportView
{
    [Required]
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [Required]
    [JsonPropertyName("applicationId")]
    public Guid ApplicationId { get; set; }

    [Required]
    [JsonPropertyName("filterId")]
    public int FilterId { get; set; }

    [Required]
    [JsonPropertyName("filter")]
    public DimensionFilterExportView Filter { get; set; }

    /// <summary>
    /// Only FilterId and the mapped filter are set; the exported Id and ApplicationId are not
    /// carried into the new entity.
    /// </summary>
    public Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter Import(IMapper mapper)
    {
        // A null mapper throws before any entity is built.
        if (mapper is null)
            throw new ArgumentNullException(nameof(mapper));

        return new Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter
        {
            FilterId = FilterId,
            Filter = mapper.Map<DimensionFilter>(Filter)
        };
    }
}
