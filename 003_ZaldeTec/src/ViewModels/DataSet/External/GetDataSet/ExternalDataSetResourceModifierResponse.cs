/*
 * Holds a Self string, a string-to-string Children map and a Parent string, all nullable. The
 * constructor parameters share the property names, so this. marks which side is the property.
 */
namespace ZaldeTec.ViewModels.DataSet.External.GetDataSet;

public sealed record ExternalDataSetResourceModifierResponse
{
    public string? Self { get; init; }
    
    public Dictionary<string, string>? Children { get; init; }
    
    public string? Parent { get; init; }

    public ExternalDataSetResourceModifierResponse(string? Self, Dictionary<string, string>? Children, string? Parent)
    {
        this.Self = Self;
        this.Children = Children;
        this.Parent = Parent;
    }
}
