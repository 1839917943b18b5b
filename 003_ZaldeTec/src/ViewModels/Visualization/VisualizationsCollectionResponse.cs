/*
 * Wraps visualization view models in Data, which stays null until it is assigned.
 */
namespace ZaldeTec.ViewModels.Visualization;

public sealed class VisualizationsCollectionResponse
{
    public IEnumerable<VisualizationViewModel> Data { get; set; }
}
