/*
 * Record that carries one string parameter value under an integer Id, for use as a repository
 * entity.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record DataSourceParameterRepositoryModel : IEntity<int>
    {
        public int Id { get; set; }
        public string Value { get; set; } = default !;
    }
}
