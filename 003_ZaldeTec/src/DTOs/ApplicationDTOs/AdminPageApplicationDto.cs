/*
 * Flat, mutable row that describes an application for an admin page. It combines the application's
 * own fields with its directory's name, owner and personal flag. Nothing is required, so unset
 * strings stay null and unset ints stay zero.
 */
namespace ZaldeTec.DTOs.ApplicationDTOs;

public sealed class AdminPageApplicationDto
{
    public int      Id                    { get; set; }
    public Guid     ExternalId            { get; set; }
    public string   Name                  { get; set; }
    public string   Description           { get; set; }
    public bool     IsDirectoryPersonal   { get; set; }
    public int      DirectoryId           { get; set; }
    public string   DirectoryName         { get; set; }
    /// <summary>
    /// OwnerId and OwnerName describe the application, while DirectoryOwnerId and
    /// DirectoryOwnerName are kept separately for its directory.
    /// </summary>
    public string   OwnerId               { get; set; }
    public string   DirectoryOwnerName    { get; set; }
    public string   DirectoryOwnerId      { get; set; }
    public string   OwnerName             { get; set; }
    public DateTime? DateCreated           { get; set; }
    public DateTime? DateModified          { get; set; }
    public DateTime? DatePublished         { get; set; }
    public bool     UsedNewQueryBuilder    { get; set; }
}
