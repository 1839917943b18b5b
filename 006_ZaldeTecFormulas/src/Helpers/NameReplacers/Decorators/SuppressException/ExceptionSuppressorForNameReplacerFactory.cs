using ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Base;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.SuppressException;

/// <summary>
/// Декоратор фабрика шаблонов замен имен формул с подавлением исключений
/// </summary>
public sealed class ExceptionSuppressorForNameReplacerFactory<TException>
    : DecoratedNameReplacerInFormulaFactory
    where TException : Exception
{
    /// <summary>
    /// Every replacer made by the wrapped factory comes back wrapped in a new
    /// ExceptionSuppressorForNameReplacer with the same TException.
    /// </summary>
    public ExceptionSuppressorForNameReplacerFactory(
        INameReplacerInFormulaAbstractFactory nameReplacerFactory)
        : base (nameReplacerFactory)
    {
    }


    // Декорирование подавлением исключений у фабрики INameReplacerInFormula
    protected override INameReplacerInFormula Decorate(INameReplacerInFormula nameReplacer)
        => new ExceptionSuppressorForNameReplacer<TException> (nameReplacer);
}
