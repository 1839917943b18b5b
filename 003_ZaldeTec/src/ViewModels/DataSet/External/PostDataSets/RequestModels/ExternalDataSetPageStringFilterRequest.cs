using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

/// <summary>
/// Фильтр страницы датасета по строковому полю.
/// </summary>
/// <param name="Equal">Равно.</param>
/// <param name="NotEqual">Неравно.</param>
/// <param name="Greater">Больше.</param>
/// <param name="Less">Меньше.</param>
/// <param name="ContainsIn">Содержит в коллекции.</param>
/// <param name="NotContainsIn">Не содержит в коллекции.</param>
/// <param name="Contains">Содержит.</param>
/// <param name="StrictContains">Строгое соответствие.</param>
/// <param name="StartsWith">Начинается на.</param>
/// <param name="StrictStartsWith">Строго начинается на.</param>
/// <param name="EqualsIgnoreCase">Равно независимо от регистра.</param>
/// <param name="EndsWith">Заканчивается на.</param>
/// <param name="NotEndsWith">Не заканчивается на.</param>
/// <param name="NotContains">Не содержит.</param>
/// <param name="NotStartsWith">Не начинается на.</param>
public sealed record ExternalDataSetPageStringFilterRequest
{
    /// <summary>
    /// Равно.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> Equal { get; init; }

    /// <summary>
    /// Неравно.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> NotEqual { get; init; }

    /// <summary>
    /// Больше.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> Greater { get; init; }

    /// <summary>
    /// Меньше.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> Less { get; init; }

    /// <summary>
    /// Содержит в коллекции.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string[]> ContainsIn { get; init; }

    /// <summary>
    /// Не содержит в коллекции.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string[]> NotContainsIn { get; init; }

    /// <summary>
    /// Содержит.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> Contains { get; init; }

    /// <summary>
    /// Строгое соответствие.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> StrictContains { get; init; }

    /// <summary>
    /// Начинается на.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> StartsWith { get; init; }

    /// <summary>
    /// Строго начинается на.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> StrictStartsWith { get; init; }

    /// <summary>
    /// Равно независимо от регистра.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> EqualsIgnoreCase { get; init; }

    /// <summary>
    /// Заканчивается на.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> EndsWith { get; init; }

    /// <summary>
    /// Не заканчивается на.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> NotEndsWith { get; init; }

    /// <summary>
    /// Не содержит.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> NotContains { get; init; }

    /// <summary>
    /// Не начинается на.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ExternalDataSetPageFilterOption<string> NotStartsWith { get; init; }
}
