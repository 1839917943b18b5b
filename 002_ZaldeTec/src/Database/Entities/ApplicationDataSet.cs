/*
 * Join entity linking an Application to a DataSet. It also carries X, Y, Width and Height values,
 * each of which may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class ApplicationDataSet
{
    [Key]
    public int Id { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public int DataSetId { get; set; }
    public DataSet DataSet { get; set; }

    public int? X { get; set; }
    public int? Y { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }
}
