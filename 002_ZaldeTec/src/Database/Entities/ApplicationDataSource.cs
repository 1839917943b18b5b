/*
 * Join entity that ties one Application to one DataSource through both foreign-key ids and their
 * navigations.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class ApplicationDataSource
{
    [Key]
    public int Id { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public int DataSourceId { get; set; }
    public DataSource DataSource { get; set; }
}
