using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;

namespace ZaldeTec.Repositories.RepositoryModel.ReferenceLines;

/// <summary>
/// A reference line of a dashboard item as read, with its line and mark settings. Fields are
/// given by their flat data keys.
/// </summary>
public sealed class ReferenceLineOutputRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int DashboardItemId { get; set; }
    public string Key { get; set; }
    public string Axis { get; set; }
    public int SortOrder { get; set; }
    public bool IsConditionalDisplayEnabled { get; set; }
    public LineSettingsOutputRepositoryModel Line { get; set; }
    public MarkSettingsOutputRepositoryModel Mark { get; set; }
    public ConditionalDisplayRepositoryModel? ConditionalDisplay { get; set; }
}

/// <summary>
/// A reference line as written. The line is found by its Key within the dashboard item; fields
/// are given by their ids.
/// </summary>
public sealed class ReferenceLineInputRepositoryModel
{
    public string Key { get; set; }
    public string Axis { get; set; }
    public int SortOrder { get; set; }
    public bool IsConditionalDisplayEnabled { get; set; }
    public LineSettingsInputRepositoryModel? Line { get; set; }
    public MarkSettingsInputRepositoryModel? Mark { get; set; }
    public ConditionalDisplayRepositoryModel? ConditionalDisplay { get; set; }
}

/// <summary>
/// How the line is drawn; ValueFieldKey is the flat data key of the field that gives its value.
/// </summary>
public sealed class LineSettingsOutputRepositoryModel
{
    public int Id { get; set; }
    public string Type { get; set; }
    public string Color { get; set; }
    public string? ValueFieldKey { get; set; }
    public ICollection<ConditionalFormatOutputRepositoryModel> ConditionalFormats { get; set; }
}

/// <summary>
/// How the line is drawn; ValueFieldId is the field that gives its value.
/// </summary>
public sealed class LineSettingsInputRepositoryModel
{
    public string Type { get; set; }
    public string Color { get; set; }
    public int? ValueFieldId { get; set; }
    public ICollection<ConditionalFormatInputRepositoryModel> ConditionalFormats { get; set; }
}

/// <summary>
/// The label of the line as read; ConditionalTitleFieldKey is the flat data key of the field that
/// gives a conditional title.
/// </summary>
public sealed class MarkSettingsOutputRepositoryModel
{
    public int Id { get; set; }
    public bool Enabled { get; set; }
    public string Title { get; set; }
    public bool TitleEnabled { get; set; }
    public string? ConditionalTitleFieldKey { get; set; }
    public string Position { get; set; }
    public string Font { get; set; }
    public int FontSize { get; set; }
    public string FontColor { get; set; }
    public string BackgroundColor { get; set; }
    public bool BackgroundEnabled { get; set; }
    public string Format { get; set; }
    public string Suffix { get; set; }
    public int DecimalPlaces { get; set; }
    public ICollection<ConditionalFormatOutputRepositoryModel> ConditionalFormats { get; set; }
}

/// <summary>
/// The label of the line as written; ConditionalTitleFieldId is the field that gives a
/// conditional title.
/// </summary>
public sealed class MarkSettingsInputRepositoryModel
{
    public bool Enabled { get; set; }
    public string Title { get; set; }
    public bool TitleEnabled { get; set; }
    public int? ConditionalTitleFieldId { get; set; }
    public string Position { get; set; }
    public string Font { get; set; }
    public int FontSize { get; set; }
    public string FontColor { get; set; }
    public string BackgroundColor { get; set; }
    public bool BackgroundEnabled { get; set; }
    public string Format { get; set; }
    public string Suffix { get; set; }
    public int DecimalPlaces { get; set; }
    public ICollection<ConditionalFormatInputRepositoryModel> ConditionalFormats { get; set; }
}
