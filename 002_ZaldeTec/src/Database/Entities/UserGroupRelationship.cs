/*
 * Join row linking one user to one group, with UserId and GroupId named as the foreign keys of the
 * User and UserGroup navigations.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.Identity;
#pragma warning disable CS8618

namespace ZaldeTec.Database.Entities;

public sealed class UserGroupRelationship
{
    [Key]
    public int Id { get; set; }
    public string UserId { get; set; }
    public int GroupId { get; set; }

    [ForeignKey(nameof(GroupId))]
    public Group UserGroup { get; set; }
    [ForeignKey(nameof(UserId))]
    public ZaldeTecUser User { get; set; }
}
