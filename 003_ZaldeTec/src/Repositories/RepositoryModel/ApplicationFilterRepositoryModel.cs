/*
 * Pairs one application with one filter by their ids, carrying its own Id for
 * IRepositoryModel<int>.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record ApplicationFilterRepositoryModel : IRepositoryModel<int>
    {
        public int ApplicationId { get; set; }
        public int FilterId { get; set; }

        public int Id { get; set; }
    }
}
