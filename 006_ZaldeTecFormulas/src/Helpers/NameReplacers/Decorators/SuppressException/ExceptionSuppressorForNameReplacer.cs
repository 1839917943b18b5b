using ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Base;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.SuppressException;

#pragma warning disable CA1031
/// <summary>
/// Декоратор замены имен формулы с подавлением исключений
/// </summary>
/// <typeparam name="TException">Тип подавляемого исключения</typeparam>
public sealed class ExceptionSuppressorForNameReplacer<TException>
    : NameReplacerInFormulaDecoratorBase
    where TException : Exception
{
    /// <summary>
    /// TException is limited to Exception types. The base constructor throws ArgumentNullException
    /// when nameReplacer is null.
    /// </summary>
    public ExceptionSuppressorForNameReplacer(INameReplacerInFormula nameReplacer)
        : base (nameReplacer)
    {
    }

}
#pragma warning restore CA1031
