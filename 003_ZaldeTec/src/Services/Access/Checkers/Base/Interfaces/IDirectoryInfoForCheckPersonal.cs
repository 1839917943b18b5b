using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services.Access.Checkers.Base.Interfaces;

/// <summary>
/// Minimal view of a directory, enough for the synchronous personal-access check with an explicit
/// user id.
/// </summary>
public interface IDirectoryInfoForCheckPersonal
{
    /// <summary>
    /// Тип директории
    /// </summary>
    public DirectoryType DirectoryType { get; }
    /// <summary>
    /// Идентификатор владельца
    /// </summary>
    public string OwnerId { get; }
    /// <summary>
    /// Флаг заблокированной
    /// </summary>
    public bool Locked { get; }
}
