/*
 * A sealed record pairing an integer Id, typed through IEntity<int>, with a string Value.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.DataSource
{
    public sealed record DataSourceParameterRepositoryModel: IEntity<int>
    {
        public int Id { get; set; }
        
        public string Value { get; set; }
    }
}
