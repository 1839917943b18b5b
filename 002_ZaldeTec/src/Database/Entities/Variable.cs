using System.ComponentModel.DataAnnotations;

#pragma warning disable CS8618
namespace ZaldeTec.Database.Entities;

/// <summary>
/// Obsolete only as a warning, so code using Variable still compiles.
/// </summary>
[Obsolete("Разбито на Expression и ExpressionApplicationReference")]
public sealed class Variable
{
    public int Id { get; set; }


    public int ApplicationId { get; set; }
    public Application Application { get; set; }


    /// <summary>
    /// MaxLength(59) makes EF Core create a column of at most 59 characters, so a longer title
    /// fails on save.
    /// </summary>
    [Required]
    [MaxLength(59)]
    public required string Title { get; set; }

    /// <summary>
    /// Может быть выражением и содержать ссылаться на колонки даты
    /// </summary>
    [Required]
    public required string Value { get; set; }
}
