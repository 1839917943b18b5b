/*
 * Entity storing one setting as a Key and Value string pair with its own integer id.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class ConfigurationSetting
{
    [Key]
    public int Id { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
}
