namespace ZaldeTec.Database.Models.Graph;

/// <summary>
/// Marks graph types that are handled apart from the ordinary charts (only ProcessGraph).
/// </summary>
public interface ISpecialGraph
{
}
