using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem;

/// <summary>
/// Ответ на создание/изменение элемента дашборда.
/// </summary>
public sealed record ExternalAdminDashboardItemCreateResponse
{
      /// <summary>
      /// Id сохраненного/измененного элемента дашборда
      /// </summary>
      public required int Id { get; init; }

      /// <summary>
      /// Заголовок
      /// </summary>
      public required string Title { get; init; }

      /// <summary>
      /// Источники данных
      /// </summary>
      /// <example>
      /// {"#product":{"type":"filter","operator":"in","target":"id","filter":[3]},"dataRangeBy":{"range":"date","periodType":"current","suffix":" текущего года","type":"timeBasedAggregate","valueType":"plan","timeKey":"timestamp","format":"года","groupBy":"year","valueFormat":{"type":"currency"},"value":null,"synth":["#product"]},"exportFile":{"type":"userBySynth","synth":["#product"],"value":"/content/reports/ПФМ_доходы_всего_по_продуктам_за_текущий_год.xlsx"},"colorBy":{"type":"valueBased","palette":[{"value":15000000,"type":"infinite","from":15000000,"to":null,"bgColor":"#EBECFF","textColor":"#00126E"},{"value":5000000,"type":"interval","from":5000000,"to":15000000,"bgColor":"#FFB0C1","textColor":"#770021","exclude":"to"},{"value":0,"type":"interval","from":0,"to":5000000,"bgColor":"#FEB2FF","textColor":"#470047","exclude":"to"},{"value":-1000,"type":"interval","from":-1000000,"to":0,"bgColor":"#000000","textColor":"#FFFFFF","exclude":"to"}],"synth":["#product"],"value":{}},"text":{"rows":[{"cells":[{"type":"text","width":8,"justifyItems":"left","textWeight":"semibold","text":"Доходы за текущий год (2025 года) факт/план"}]}]}}
      /// </example>
      [JsonPropertyName("data_configs")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public Dictionary<string, ExternalAdminDashboardItemCreateDataConfig>? DataConfigs { get; init; }

      /// <summary>
      /// Дополнительные конфигурации данных
      /// </summary>
      /// <example>
      /// {"#product":{"strictlyAdditional":true}}
      /// </example>
      [JsonPropertyName("data_configs_additional")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public ExternalAdminDashboardItemCreateDataConfigAdditional? DataConfigAdditional { get; init; }

      /// <summary>
      /// Плоский список источников данных
      /// </summary>
      /// <example>
      /// {"#product":{"type":"filter","operator":"in","target":"id","filter":[3],"strictlyAdditional":true}}
      /// </example>
      [JsonPropertyName("flat_data_configs")]
      public Dictionary<string, ExternalAdminDashboardItemCreateDataConfigItem>? FlatDataConfigs { get; init; }

      /// <summary>
      /// Отображение элемента
      /// </summary>
      [JsonPropertyName("layout")]
      public ExternalAdminDashboardItemCreateLayout LayoutViewModel { get; init; } = default!;

      /// <summary>
      /// Тип графика
      /// </summary>
      [JsonPropertyName("graph_type_id")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
      public int GraphTypeId { get; init; }

      /// <summary>
      /// Id набора данных
      /// </summary>
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
      public int DataSetId { get; init; }

      /// <summary>
      /// Плоский список конфигурации
      /// </summary>
      /// <example>
      /// {"debug":false,"has_fullscreen":true,"has_details":false,"details":null,"details_title":"","prevent_drag":false,"has_shadow":false,"has_border":false,"has_highlight":false,"has_header":true}
      /// </example>
      [JsonPropertyName("flat_graph_configs")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public JsonDocument? FlatGraphConfigs { get; init; }

      /// <summary>
      /// Настройки
      /// </summary>
      [JsonPropertyName("settings")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public JsonDocument? Settings { get; init; }

      /// <summary>
      /// Id родительского элемента
      /// </summary>
      [JsonPropertyName("parentId")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public int? ParentId { get; init; }

      /// <summary>
      /// Выбранная вкладка
      /// </summary>
      [JsonPropertyName("selectedTabIndex")]
      public int SelectedTabIndex { get; init; }

      /// <summary>
      /// Ключ родительского элемента
      /// </summary>
      [JsonPropertyName("parentKey")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public string? ParentKey { get; init; }

      /// <summary>
      /// Ключ элемента в дашборде
      /// </summary>
      [JsonPropertyName("key")]
      [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
      public string? Key { get; init; }

      /// <summary>
      /// Порядок вывода
      /// </summary>
      [JsonPropertyName("sortOrder")]
      public int SortOrder { get; init; }

      /// <summary>
      /// Текст ошибки
      /// </summary>
      public string? Error { get; init; }

      /// <summary>
      /// Id визуализации
      /// </summary>
      public int? VisualizationId { get; init; }

      /// <summary>
      /// Родительский элемент
      /// </summary>
      [Obsolete("Только для обратной совместимости старого ответа. Всегда null", error: true)]
      public object? ParentItem => null;
}
