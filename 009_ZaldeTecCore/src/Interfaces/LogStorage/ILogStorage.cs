namespace ZaldeTec.Core.Interfaces.LogStorage;

/// <summary>
/// A log storage (the tables or the CEF files where audit logs are kept), as Core-level code sees
/// the stored entity.
/// </summary>
public interface ILogStorage
{
}
