/*
 * Carries, in one flat class, the settings that any transformation type may use; nearly every
 * member is nullable, so a request sets only those its transformation needs. The member names must
 * stay equal to those of TransformParameters, since the copy pairs them by name and a renamed
 * member would lose its value.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// The settings of one admin-requested transformation; AutoMapper copies them by name onto
/// <see cref="TransformParameters"/>.
/// </summary>
public sealed class TransformParameters_ByAdminRequest
{
    /// <summary>
    /// ColumnNames, ColumnAliases and ColumnName are declared non-nullable but have no initial
    /// value, so they stay null when the request leaves them out.
    /// </summary>
    public string[] ColumnNames { get; set; }

    public string[] ColumnAliases { get; set; }

    public string ColumnName { get; set; }

    public string? NewName { get; set; }

    public string? OldName { get; set; }

    public DataSetFieldDataType? NewType { get; set; }

    public ConfigSortType? SortType { get; set; }

    /// <summary>
    /// Groups of filters, each group an inner list.
    /// </summary>
    public List<List<TransformFilter>>? Filters { get; set; }

    public TransformationMode? TransformationMode { get; set; }

    public TransformationDirection? TransformationDirection { get; set; }

    public string? OldValue { get; set; }

    public string? NewValue { get; set; }

    /// <summary>
    /// Count, StartIndex and EndIndex are nullable ints with no range check in this class.
    /// </summary>
    public int? Count { get; set; }

    public int? StartIndex { get; set; }

    public int? EndIndex { get; set; }

    public string? Delimiter { get; set; }

    public string? Formula { get; set; }

    public string? OrderBy { get; set; }

    public List<TransformNewColumns>? NewColumns { get; set; }

    public string? ColumnAlias { get; set; }

    public int? TargetDataSetId { get; set; }

    public string? TargetDataSetName { get; set; }

    public int? TargetDataColumnSetId { get; set; }

    public string? TargetDataColumnName { get; set; }

    public string? TargetDataColumnAlias { get; set; }

    public DataSetJoinType? JoinType { get; set; }

    public UnionType? UnionType { get; set; }

    public UnionMode? UnionMode { get; set; }
}
