/*
 * Entity holding a CurrentVersion string under an integer key.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class AppVersion
{
    [Key]
    public int Id { get; set; }
    public string CurrentVersion { get; set; }
}
