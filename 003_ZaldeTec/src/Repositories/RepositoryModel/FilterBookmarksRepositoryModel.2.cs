/*
 * Carries one filter bookmark, keyed by Id through IEntity<int>, with its optional dashboard,
 * owner, visibility, grouped filter ids and audit timestamps.
 */
using System;
using System.Collections.Generic;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record FilterBookmarksRepositoryModel: IEntity<int>
{
    public int Id { get; set; }

    public int? DashboardId { get; set; }

    public string? DashboardName { get; set; }

    public DirectoryType Type { get; set; }

    public string? OwnerId { get; set; }

    public List<int>? FilterIdList { get; set; }

    /// <summary>
    /// The null! initialiser only silences nullable warnings, because nothing in this record
    /// assigns a real name.
    /// </summary>
    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public bool IsHidden { get; set; }

    public int ApplicationId { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime DateModified { get; set; }

    public string? ModifiedBy { get; set; }
}
