/*
 * Holds an application's Id, the Id of its directory, a required name and optional flat graph
 * configs kept as a parsed JSON document.
 */
using System.Text.Json;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record ApplicationRepositoryModel : IEntity<int>
    {
        public int Id { get; set; }
        public int DirectoryId { get; set; }
        public string Name { get; set; } = default!;
        public JsonDocument? FlatGraphConfigs { get; set; }

        /// <summary>
        /// Settable only in an initializer, and null unless one supplies it.
        /// </summary>
        public DirectoryRepositoryModel Directory { get; init; }
    }
}
