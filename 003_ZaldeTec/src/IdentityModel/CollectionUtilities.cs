// Stands in for Microsoft.IdentityModel.Tokens.CollectionUtilities, public in the Microsoft.IdentityModel.Tokens
// releases the code was written against and internal in the served ones: the web app's files call
// .IsNullOrEmpty() on lists, arrays, dictionaries and strings through `using Microsoft.IdentityModel.Tokens;`.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.IdentityModel.Tokens
{
    public static class CollectionUtilities
    {
        /// <summary>
        /// True when the sequence is null or has no element.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> enumerable)
        {
            return enumerable == null || !enumerable.Any();
        }
    }
}
