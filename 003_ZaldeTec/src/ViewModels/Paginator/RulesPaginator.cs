/*
 * BasePaginator paging data together with a list of RuleViewModel items.
 */
using ZaldeTec.ViewModels.Paginator;
using ZaldeTec.ViewModels.Rule;

namespace ZaldeTec.ViewModels.Paginator
{
    public class RulesPaginator : BasePaginator
    {
        public List<RuleViewModel> Rules { get; set; }
    }
}
