/*
 * Record for a directory entry that holds its directory type, a lock flag and the owner's string
 * Id.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record DirectoryRepositoryModel : IEntity<int>
    {
        public int Id { get; set; }
        public bool Locked { get; set; }
        public DirectoryType DirectoryType { get; set; }
        public string OwnerId { get; set; } = default!;
    }
}
