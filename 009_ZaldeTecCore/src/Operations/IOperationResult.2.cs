/*
 * Adds a typed payload to the base result, and the default Value member just returns Result.
 */
namespace ZaldeTec.Core.Operations;

public interface IOperationResult<out T> : IOperationResult
{
    T Result { get; }

    string ResultMessage { get; set; }
    
    T Value => Result;
}
