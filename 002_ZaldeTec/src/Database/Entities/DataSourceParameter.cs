using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// One connection setting of a data source (server, port, database, user, ...).
/// </summary>
public class DataSourceParameter : ZaldeTec.Core.Interfaces.Common.IParameter
{
    [Key]
    public int Id { get; set; }

    public int DataSourceId { get; set; }
    public DataSource DataSource { get; set; }

    public string Name { get; set; }

    public string? Value { get; set; }
}
