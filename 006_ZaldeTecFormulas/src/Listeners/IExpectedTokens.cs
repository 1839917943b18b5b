/*
 * Exposes expected token strings as a set, so each appears only once.
 */
using System.Collections.Generic;
namespace ZaldeTec.Formulas.Listeners {
    internal interface IExpectedTokens
    {
        ISet<string> ExpectedTokens { get; }
    }
}
