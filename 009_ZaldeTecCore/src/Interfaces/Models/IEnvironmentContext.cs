/*
 * Read-only Scheme and Host strings describing the current environment.
 */
namespace ZaldeTec.Core.Interfaces.Models;

public interface IEnvironmentContext
{
    string Scheme { get; }
    string Host { get; }
}
