/*
 * Admin view of a theme: the ThemeDTO members plus an id, audit dates, and owner and modifier
 * names, all nullable except Id and all settable.
 */
using ZaldeTec.DTOs.ThemeDTOs;

namespace ZaldeTec.ViewModels.Theme.AdminPage;

public sealed record ThemeAdminResponse : ThemeDTO
{
    public int Id { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public string? OwnerName { get; set; }
    public string? ModifiedBy { get; set; }
}
