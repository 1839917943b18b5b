namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// Represents an interface for getting a result of a specific type.
/// </summary>
/// <typeparam name="T">The type of the result to get.</typeparam>
public interface IGetResult<out T>
{
    /// <summary>
    /// Retrieves the result of the operation.
    /// </summary>
    /// <returns>The result of the operation.</returns>
    T GetResult();
}
