namespace ZaldeTec.Core.Interfaces.Responses;

/// <summary>
/// Marks a type sent whole as the body of an API answer (such as the login answer).
/// </summary>
public interface IResponse
{
}
