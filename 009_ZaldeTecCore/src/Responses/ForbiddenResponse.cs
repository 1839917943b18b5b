namespace ZaldeTec.Core.Responses;

/// <summary>
/// Reply to a forbidden (or not found) resource: <c>{ "errors": value }</c>.
/// </summary>
public class ForbiddenResponse<T> : OperationResponse<T>
{
    public ForbiddenResponse(T errors) : base(errors)
    {
    }
}
