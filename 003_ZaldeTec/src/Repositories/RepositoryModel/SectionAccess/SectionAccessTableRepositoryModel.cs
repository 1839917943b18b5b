using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models;
using ZaldeTec.Repositories.RepositoryModel.Common;

namespace ZaldeTec.Repositories.RepositoryModel.SectionAccess;

/// <summary>
/// A section access table of an application with its fields, parameters, transformations, load
/// schedule, relationship and place on the model diagram. Members match the entity by name, so
/// the repository maps them both ways without member rules.
/// </summary>
public sealed record SectionAccessTableRepositoryModel : IRepositoryModel<int>
{
    public int Id { get; set; }
    public int? DataSourceId { get; set; }
    public int ApplicationId { get; set; }
    public string OwnerId { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime? DateModified { get; set; }
    public string? ModifiedBy { get; set; }
    public List<SectionAccessTableParameterRepositoryModel>? Parameters { get; set; }
    public List<SectionAccessTableFieldRepositoryModel>? Fields { get; set; }
    public List<SectionAccessTableTransformationRepositoryModel>? Transformations { get; set; }
    public SectionAccessTableLoadSchedulerRepositoryModel? LoadScheduler { get; set; }
    public SectionAccessTableRelationshipRepositoryModel? Relationship { get; set; }
    public SectionAccessTableViewSettingsRepositoryModel? ViewSettings { get; set; }
}

/// <summary>
/// A partial update of a section access table: only the members that are set are written.
/// </summary>
public sealed record UpdateSectionAccessTableRepositoryModel
{
    public int Id { get; set; }
    public int? ApplicationId { get; set; }
    public UpdateSectionAccessTableViewSettingsRepositoryModel? ViewSettings { get; set; }
}

/// <summary>
/// Position and size of a section access table on the model diagram.
/// </summary>
public sealed record SectionAccessTableViewSettingsRepositoryModel
{
    public int Id { get; set; }
    public int SectionAccessTableId { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}

/// <summary>
/// A partial update of the place on the model diagram: a member left null keeps the stored value.
/// </summary>
public sealed record UpdateSectionAccessTableViewSettingsRepositoryModel
{
    public NullableUpdateValue<int>? X { get; set; }
    public NullableUpdateValue<int>? Y { get; set; }
    public NullableUpdateValue<int>? Width { get; set; }
    public NullableUpdateValue<int>? Height { get; set; }
}

/// <summary>
/// One transformation step applied to the data of a section access table.
/// </summary>
public sealed record SectionAccessTableTransformationRepositoryModel
{
    public int Id { get; set; }
    public int EtlTableId { get; set; }
    public string OwnerId { get; set; }
    public int SortOrder { get; set; }
    public bool HasError { get; set; }
    public string TransformType { get; set; }
    public DateTime TimeStamp { get; set; }
    public TransformParameters TransformationTyped { get; set; }
}
