/*
 * A lighter visualization shape without measures, series or ownership fields, used as the item
 * type of collection responses.
 */
namespace ZaldeTec.ViewModels.Visualization;

public sealed class VisualizationViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
    public string Code { get; set; }
    public int GraphTypeId { get; set; }
}
