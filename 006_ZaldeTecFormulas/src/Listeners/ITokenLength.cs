/*
 * Exposes a token's length through a single read-only int property.
 */
namespace ZaldeTec.Formulas.Listeners {
    internal interface ITokenLength {
        int TokenLength { get; }
    }
}
