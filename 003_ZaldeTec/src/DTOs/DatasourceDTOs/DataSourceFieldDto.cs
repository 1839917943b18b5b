/*
 * Describes one field by name and type text, plus a list of key strings that stays null unless
 * assigned.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.DatasourceDTOs;

public sealed record DataSourceFieldDto
{
    public string Name { get; set; }
    public string Type { get; set; }
    public List<string> Keys { get; set; }
}
