/*
 * Stores a string-keyed hint tied to a field id, with an integer order and its own integer id.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record ExtraHintRepositoryModel : IRepositoryModel<int>
{
    public int Order { get; set; }
    public int FieldId { get; set; }
    public string Key { get; set; } = default!;

    #region IEntity
    public int Id { get; set; }
    #endregion
}
