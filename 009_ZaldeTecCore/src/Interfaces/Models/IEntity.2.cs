/*
 * Entity with an Id of type TId, marked with the DataAnnotations Key attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Interfaces.Models
{
    public interface IEntity<TId>
    {
        [Key]
        TId Id { get; set; }
    }
}
