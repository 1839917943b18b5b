/*
 * Describes a visualization to create or update and validates it: Name must be 1 to 30 characters
 * long, and GraphTypeId must be the number of either GraphType.Custom or GraphType.External.
 */
using ZaldeTec.Database.Models.Enums;
using FluentValidation;

namespace ZaldeTec.ViewModels.Visualization;

public class VisualizationRequest
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
    public string Code { get; set; }
    public int MeasuresCount { get; set; }
    public bool HasSeries { get; set; }
    public int GraphTypeId { get; set; }
}

public sealed class VisualizationRequestValidator
    : AbstractValidator<VisualizationRequest>
{
    public VisualizationRequestValidator() 
    {
        RuleFor(x => x.Name).Length(1, 30);
        RuleFor(x => x.GraphTypeId).Must(x => 
        {
            // Casting an undefined number does not throw; the result simply matches neither
            // allowed member, so the rule fails.
            var type = (GraphType)x;
            return type == GraphType.Custom ||
                   type == GraphType.External;
        });
    }
}
