/*
 * Signals that a dashboard was not found, optionally with its integer ID, a message or an inner
 * exception. Id is get-only and set only by the constructors that take it. The other constructors
 * leave it at 0, which cannot be told apart from a real ID of 0.
 */
using ZaldeTec.Core.Exceptions;

namespace  ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class DashboardNotFoundException : BusinessException
{
    /// <summary>
    /// This dashboard ID
    /// </summary>
    public int Id { get; }

    /// <inheritdoc />
    public DashboardNotFoundException() : base() { }

    /// <inheritdoc />
    public DashboardNotFoundException(int id) : base()
    {
        Id = id;
    }

    /// <inheritdoc />
    public DashboardNotFoundException(string message) : base(message) { }

    /// <inheritdoc />
    public DashboardNotFoundException(string message, int id) : base(message)
    {
        Id = id;
    }

    /// <inheritdoc />
    public DashboardNotFoundException(string message, Exception inner) : base(message, inner) { }

    /// <inheritdoc />
    public DashboardNotFoundException(string message, int id, Exception inner) : base(message, inner)
    {
        Id = id;
    }
}
