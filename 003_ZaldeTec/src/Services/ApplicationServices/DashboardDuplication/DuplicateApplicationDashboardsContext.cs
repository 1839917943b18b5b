/*
 * Groups what dashboard duplication needs into one record: the request model, the source and
 * duplicated applications, a personal user id, and int-keyed maps of expressions, filter bookmarks
 * and dataset fields.
 */
#nullable disable
using System.Collections.Generic;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices.DashboardDuplication;

/// <summary>
/// Both Dictionary members stay mutable, and record equality compares them by reference, not by
/// contents.
/// </summary>
public record DuplicateApplicationDashboardsContext(
    DuplicatingApplicationViewModel Model,
    ZaldeTec.Database.Entities.Application DuplicatedApplication,
    ZaldeTec.Database.Entities.Application SourceApplication,
    Dictionary<int, (Expression Expression, bool IsNew)> ExpressionsPublicMapping,
    Dictionary<int, FilterBookmark> OrigIdToNewBookmarkMap,
    string PersonalUserId,
    IReadOnlyDictionary<int, DataSetField> FieldsMapping);
