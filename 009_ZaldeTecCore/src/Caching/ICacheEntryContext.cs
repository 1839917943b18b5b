/*
 * Lets a get-or-set factory read or replace the tags stored with its entry.
 */
namespace ZaldeTec.Core.Caching;

public interface ICacheEntryContext
{
    IReadOnlyCollection<string>? Tags { get; set; }
}
