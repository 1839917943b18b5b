using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities.ModelRelationships;

// Equals/GetHashCode non-abstract members not added due to inheritance in EF Core.
public abstract class ModelRelationshipBase
{
    [Key]
    public int Id { get; set; }


    /// <summary>
    /// Every relationship belongs to exactly one application.
    /// </summary>
    public int ApplicationId { get; set; }
    public Application? Application { get; set; }


    /// <summary>
    /// Both field ids are non-nullable, so every relationship joins exactly two dataset fields.
    /// </summary>
    public int LeftFieldId { get; set; }
    public DataSetField? LeftField { get; set; }


    public int RightFieldId { get; set; }
    public DataSetField? RightField { get; set; }
}


/// <summary>
/// We use this class when table connections are added to the application by the user for the first time.
/// At the time of adding, the data is not yet loaded, so we don't know table's cardinality.
/// </summary>
/// <remarks>
/// See <see cref="ModelRelationshipRaw"/>.
/// </remarks>
public sealed class ModelRelationshipRaw : ModelRelationshipBase
{
    /// <summary>
    /// Only raw relationships carry a type; per the summary below, removing it is one step in
    /// turning a relationship into a shadow.
    /// </summary>
    public ModelRelationshipType ModelRelationshipType { get; set; }
}

/// <summary>
/// <para>
/// We use this class when a table must be shadowed. Examples (non exhaustive list):
/// 1. N:N cardinality fails to load to QlikSense. A pair of N:M relationships must be used via a subtable.
/// 2. A separate link to the same application initially joins the two tables.
/// </para>
/// <para>
/// To initiate a shadow.<br />
/// a) change OriginalModelRelationshipId to the id of an existing <see cref="ModelRelationshipRaw"/>,<br />
/// b) delete ModelRelationshipType,<br />
/// then call reload-qlik; this creates the related <see cref="ShadowTableInfo"/>.
/// </para>
/// <para>
/// To remove a shadow.<br />
/// a) change OriginalModelRelationshipId to NULL,<br />
/// b) restore ModelRelationshipType,<br />
/// then call reload-qlik script; this removes the related <see cref="ShadowTableInfo"/>.
/// </para>
/// <para><b>
/// Note: you cannot use shadow to completely remove a loop relationship path!
/// </b></para>
/// </summary>
public sealed class ModelRelationshipShadow : ModelRelationshipBase
{
    /// <summary>
    /// Non-nullable, so every shadow relationship must point to a ShadowTableInfo row.
    /// </summary>
    public int ShadowTableId { get; set; }
    public ShadowTableInfo ShadowTable { get; set; }
}


/// <summary>
/// Adds no properties; within the inheritance mapping it differs from the base only by its CLR
/// type.
/// </summary>
public sealed class ModelRelationshipShadowPreview : ModelRelationshipBase;
