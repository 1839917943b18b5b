/*
 * Read-only name and value pair, both as plain strings.
 */
namespace ZaldeTec.Core.Interfaces.Common
{
    public interface IParameter
    {
        string Name { get; }
        string Value { get; }
    }
}
