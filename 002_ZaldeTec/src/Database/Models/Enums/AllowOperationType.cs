using System;
using System.ComponentModel;

namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Values start at 1, so the default 0 matches no member. Each Description holds a one-letter code
/// that need not be the name's initial: Duplicate is T, ExportData is A.
/// </summary>
public enum AllowOperationType
{
    /// <summary>
    /// Read
    /// </summary>
    [Description("R")] Read = 1,

    /// <summary>
    /// Create
    /// </summary>
    [Description("C")] Create = 2,

    /// <summary>
    /// Update
    /// </summary>
    [Description("U")] Update = 3,

    /// <summary>
    /// Delete
    /// </summary>
    [Description("D")] Delete = 4,

    /// <summary>
    /// Export
    /// </summary>
    [Description("E")] Export = 5,

    /// <summary>
    /// Duplicate
    /// </summary>
    [Description("T")] Duplicate = 6,

    /// <summary>
    /// Publish
    /// </summary>
    [Description("P")] Publish = 7,

    /// <summary>
    /// ChangeOwner
    /// </summary>
    [Obsolete("Операция смены владельца устарела и оставлена только для обратной совместимости.")]
    [Description("O")] ChangeOwner = 8,

    /// <summary>
    /// Unloading data
    /// </summary>
    [Description("A")] ExportData = 9,

    /// <summary>
    /// Moving (of applications between folders: the folder checker allows it in shared folders only)
    /// </summary>
    [Description("M")] Move = 10,
}
