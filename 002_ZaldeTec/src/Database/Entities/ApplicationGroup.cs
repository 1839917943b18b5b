/*
 * Join entity tying one Group to one Application through both foreign keys.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

public sealed class ApplicationGroup
{
    [Key]
    public int Id { get; set; }
    public int GroupId { get; set; }
    public Group Group { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
}
