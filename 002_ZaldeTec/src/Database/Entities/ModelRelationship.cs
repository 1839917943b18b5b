using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A join between two dataset fields of an application's model. Obsolete: replaced by
/// ModelRelationshipRaw/-Shadow (ShadowAndRawModelRelationships copied the rows).
/// </summary>
public class ModelRelationship
{
    [Key]
    public int Id { get; set; }

    public int ApplicationId { get; set; }
    public Application Application { get; set; }

    public int LeftFieldId { get; set; }
    public DataSetField LeftField { get; set; }

    public int RightFieldId { get; set; }
    public DataSetField RightField { get; set; }

    public ModelRelationshipType ModelRelationshipType { get; set; }
}
