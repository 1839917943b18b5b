/*
 * Setting row keyed by the pair of group and key; its value may be null.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Database.Entities;

[PrimaryKey(nameof(Group), nameof(Key))]
public sealed class Settings
{
    public SettingsGroup Group { get; set; }


    public required string Key { get; set; }


    public string? Value { get; set; }
}
