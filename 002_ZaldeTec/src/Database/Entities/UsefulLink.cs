/*
 * A named link with an optional description and icon; Url and Name must be set on creation, and
 * new links start enabled.
 */
using System.ComponentModel.DataAnnotations;

#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.
namespace ZaldeTec.Database.Entities;

public sealed class UsefulLink
{
    public int Id { get; set; }

    [Required]
    public required string Url { get; set; }

    [Required]
    public required string Name { get; set; }

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public bool IsEnabled { get; set; } = true;
}
