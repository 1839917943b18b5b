/*
 * Returns a new empty set for any word, so no synonyms are produced.
 */
using ZaldeTec.Services.WordAdvisors.Interfaces;

namespace ZaldeTec.Services.WordAdvisors;

public class SynonymGenerator : ISynonymGenerator
{
    public HashSet<string> Generate(string originalWord)
    {
        return new HashSet<string>();
    }
}
