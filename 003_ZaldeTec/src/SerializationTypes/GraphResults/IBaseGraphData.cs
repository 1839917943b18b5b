namespace ZaldeTec.SerializationTypes.GraphResults;

/// <summary>
/// Marks the data a graph type handler puts into <see cref="BaseGraphResult.Data"/>.
/// </summary>
public interface IBaseGraphData
{
}
