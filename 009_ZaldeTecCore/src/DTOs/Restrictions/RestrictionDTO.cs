/*
 * Immutable description of one restriction in an application, with its user filters, RlsFilter and
 * OmitFilter items, creation and change stamps, and enabled and locked flags.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Core.DTOs.Restrictions;

public readonly record struct RestrictionDTO
{
    public int Id { get; init; }

    public int ApplicationId { get; init; }

    /// <summary>
    /// As this is a struct, default(RestrictionDTO) leaves the strings and sequences null despite
    /// their non-nullable types.
    /// </summary>
    public string Name { get; init; }

    public string Description { get; init; }

    public bool IsEnabled { get; init; }

    public IEnumerable<SecurityFilterDTO> UserFilter { get; init; }

    public IEnumerable<DataConfigItem> RlsFilter { get; init; }

    public IEnumerable<DataConfigItem> OmitFilter { get; init; }

    public DateTime? DateCreated { get; init; }

    public DateTime? DateModified { get; init; }

    public string CreatedBy { get; init; }

    public string ModifiedBy { get; init; }

    public bool IsLocked { get; init; }
}
