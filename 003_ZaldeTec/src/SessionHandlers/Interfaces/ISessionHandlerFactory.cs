/*
 * Declares a factory whose Create method returns an ISessionHandler.
 */
namespace ZaldeTec.SessionHandlers.Interfaces;

public interface ISessionHandlerFactory
{
    ISessionHandler Create();
}
