using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

/// <summary>
/// Despite its namespace, this is not a EvvivioObjectNotFoundException, and only the missing key
/// is kept.
/// </summary>
public sealed class DirectoryAttributeNotFoundException : BusinessException
{
    public DirectoryAttributeNotFoundException(string key)
    {
        Key = key;
    }

    public string Key { get; }
}
