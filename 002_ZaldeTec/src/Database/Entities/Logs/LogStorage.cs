/*
 * Log storage entity holding only an id and its required storage type.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.LogStorage;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Database.Entities.Logs;

public sealed class LogStorage : IEntity<int>, ILogStorage
{
    public int Id { get; set; }

    [Required]
    public LogStorageType Type { get; set; }
}
