/*
 * Thrown by the attribute lookup extensions when a search result lacks the requested attribute
 * key.
 */
namespace ZALDETEC.ExternalUserImport.Exceptions
{
    public sealed class DirectoryAttributeNotFoundException : BusinessException
    {
        public DirectoryAttributeNotFoundException(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
