/*
 * Record that describes one filter on a data set field: its filter type, its title, its list of
 * values, and a deleted flag stored on the row.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Models;
namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record DimensionFiltersRepositoryModel : IEntity<int>
    {
        public int Id { get; set; }
        public int DataSetFieldId { get; set; }
        public FilterType FilterType { get; set; }
        public string FilterTitle { get; set; } = default!;
        public List<string> Values { get; set; } = default!;
        public bool IsDeleted { get; set; }
    }
}
