/*
 * Pairs a directory's integer id and name in the DirectoryInfoRecord and attaches that record to a
 * sealed BusinessException. Every constructor stores the record, with or without a message and
 * inner exception.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Directory;

public sealed record DirectoryInfoRecord(int Id, string Name);

public sealed class PersonalDirectoriesAreForbiddenForModificationException : BusinessException
{
    /// <summary>
    /// Assigned only by the constructors, and a null record is accepted as given.
    /// </summary>
    public DirectoryInfoRecord Directory { get; private set; }

    public PersonalDirectoriesAreForbiddenForModificationException(DirectoryInfoRecord directory)
    {
        Directory = directory;
    }

    public PersonalDirectoriesAreForbiddenForModificationException(string message, DirectoryInfoRecord directory) :
        base(message)
    {
        Directory = directory;
    }

    public PersonalDirectoriesAreForbiddenForModificationException(string message, DirectoryInfoRecord directory,
        Exception inner) : base(message, inner)
    {
        Directory = directory;
    }
}
