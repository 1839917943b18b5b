/*
 * An EtlTable specialised as a section access table for one Application. It owns its fields,
 * parameters, transformations, load scheduler, a relationship to a dataset field and view
 * settings. It hides the inherited DataSourceId with a nullable one.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ETL.LoadScheduler;

namespace ZaldeTec.Database.Entities.SectionAccess;

public class SectionAccessTable : EtlTable
{
    /// <inheritdoc cref="DataSet.DataSourceId"/>
    [Display(Name = "DataSource")]
    public new int? DataSourceId { get; set; }

    /// <summary>
    /// Модель для которой был создан SA
    /// </summary>
    public Application? Application { get; set; }

    public int ApplicationId { get; set; }

    /// <summary>
    /// Параметры для расчёта полей <see cref="SectionAccessTableField.IsDynamicallyCalculated"/>
    /// </summary>
    public List<SectionAccessTableParameter>? Parameters { get; set; }

    /// <summary>
    /// Fields, Parameters and Transformations point back here through the inherited EtlTableId,
    /// named as the foreign key on each child type.
    /// </summary>
    public List<SectionAccessTableField>? Fields { get; set; }

    public List<SectionAccessTableTransformation>? Transformations { get; set; }

    public SectionAccessTableLoadScheduler? LoadScheduler { get; set; }

    public SectionAccessTableRelationship? Relationship { get; set; }

    public SectionAccessTableViewSettings? ViewSettings { get; set; }
}
