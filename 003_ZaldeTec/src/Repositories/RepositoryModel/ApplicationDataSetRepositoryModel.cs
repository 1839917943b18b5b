/*
 * Links one application to one data set by their integer ids, keyed by its own Id through
 * IEntity<int>.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record ApplicationDataSetRepositoryModel : IEntity<int>
    {
        public int Id { get; set; }
        public int ApplicationId { get; set; }
        public int DataSetId { get; set; }
        /// <summary>
        /// The position and size values are nullable, so a link may be stored without any of them.
        /// </summary>
        public int? X { get; set; }
        public int? Y { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }
}
