/*
 * Join row between an application and a visualization, held as plain ids without navigations, plus
 * a UserId and a creation time.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Database.Entities;

public sealed class ApplicationVisualization : IEntity<int>
{
    public int Id { get; set; }
    public int ApplicationsId { get; set; }

    // Идентификатор визуализации (диаграммы)
    public int VisualizationsId { get; set; }
    public string UserId { get; set; }
    public DateTime DateCreated { get; set; }
}
