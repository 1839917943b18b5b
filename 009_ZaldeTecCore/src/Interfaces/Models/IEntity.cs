using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Interfaces.Models;

/// <summary>
/// Entity Model
/// </summary>
/// <typeparam name="TId"></typeparam>
public interface IEntity<TId>
{
    /// <summary>
    /// Id
    /// </summary>
    [Key]
    TId Id { get; set; }
}
