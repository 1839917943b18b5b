using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.DataSource.External.GetDataSources;

namespace ZaldeTec.ViewModels.DataSource.External.GetDataSource;

/// <summary>
/// Ответ для внешнего API получения деталей источника данных
/// </summary>
public sealed record ExternalDataSourceDetailsResponse
{
	/// <summary>
	/// ID источника данных
	/// </summary>
	public int Id { get; init; }

	/// <summary>
	/// Имя источника данных
	/// </summary>
	public string Name { get; init; } = null!;

	/// <summary>
	/// Описание источника данных
	/// </summary>
	public string Description { get; init; } = null!;

	/// <summary>
	/// Тип подключения источника данных
	/// </summary>
	public ExternalDataSourceType DataSourceType { get; init; }

	/// <summary>
	/// Категория источника данных
	/// </summary>
	public ExternalDataSourceCategory Category { get; init; }

	/// <summary>
	/// Ограничения на создание наборов данных
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonPropertyName("datasetCreationRestriction")]
	public ExternalDatasetCreationRestriction? DatasetCreationRestriction { get; init; }

	/// <summary>
	/// Список параметров подключения
	/// </summary>
	public Dictionary<string, string> Params { get; init; } = null!;

	/// <summary>
	/// Ограничитель идентификаторов
	/// </summary>
	public char? QuoteSymbol { get; init; }

	/// <summary>
	/// Модели доступа источника данных
	/// </summary>
	public ExternalDataSourceResourceModifierResponse? AccessModifiers { get; init; }

	/// <summary>
	/// Список ошибок проверки источника данных
	/// </summary>
	public List<string> Errors { get; init; } = null!;
}
