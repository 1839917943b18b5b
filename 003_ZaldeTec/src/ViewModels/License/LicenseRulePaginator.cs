/*
 * Response shape pairing BasePaginator paging data with a page of LicenseRule entities.
 */
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.License;

public class LicenseRulePaginator
{
}

public class LicenseRuleResponse : BasePaginator
{
    public List<LicenseRule> Data { get; set; }
}
