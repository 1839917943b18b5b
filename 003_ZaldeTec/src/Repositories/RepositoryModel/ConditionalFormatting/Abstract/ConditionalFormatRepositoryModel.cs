using ZaldeTec.Core.Enums.DataConfigsAdditional;

namespace ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.Abstract;

/// <summary>
/// What the input and output models of a conditional format share: the graph setting it formats
/// and which part of the value it applies to.
/// </summary>
public abstract class ConditionalFormatRepositoryModel
{
    public string GraphConfigKey { get; set; }
    public ConditionalFormatTargets Target { get; set; }
}
