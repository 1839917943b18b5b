/*
 * Common shape for operation outcomes, where IsSuccess by default is true only when Status equals
 * StatusOperation.Success.
 */
namespace ZaldeTec.Core.Operations
{
    public interface IOperationResult
    {
        StatusOperation Status { get; }

        bool IsSuccess => Status == StatusOperation.Success;
        
        string Message { get; }

        Exception Exception { get; }
    }
}
