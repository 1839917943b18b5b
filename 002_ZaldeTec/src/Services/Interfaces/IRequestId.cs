/*
 * Exposes one read-only string value that identifies a request.
 */
namespace ZaldeTec.Services.Interfaces;

public interface IRequestId
{
    string Value { get; }
}
