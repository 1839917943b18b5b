/*
 * Factory decorator that builds each replacer through the wrapped factory and then passes it to
 * Decorate. As a result, every replacer it hands out, for all four name kinds, comes back wrapped.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Base;

/// <summary>
/// Фабрика шаблонов замен имен формул с декорированием создаваемых шаблонов
/// </summary>
public abstract class DecoratedNameReplacerInFormulaFactory
    : NameReplacerInFormulaFactoryDecoratorBase
{
    protected DecoratedNameReplacerInFormulaFactory(INameReplacerInFormulaAbstractFactory nameReplacerFactory)
        : base (nameReplacerFactory)
    {
    }


    /// <summary>
    /// The formula and dataset name are forwarded unchanged; only the returned replacer is wrapped.
    /// </summary>
    public override INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName)
        => Decorate (_nameReplacerFactory.CreateDataSetFieldNameReplacer (formula, dataSetName));


    public override INameReplacerInFormula CreateDataSetNameReplacer(string formula)
        => Decorate (_nameReplacerFactory.CreateDataSetNameReplacer (formula));


    public override INameReplacerInFormula CreateFormulaNameReplacer(string formula)
        => Decorate (_nameReplacerFactory.CreateFormulaNameReplacer (formula));


    public override INameReplacerInFormula CreateVariableNameReplacer(string formula)
        => Decorate (_nameReplacerFactory.CreateVariableNameReplacer (formula));


    /// <summary>
    /// Subclasses return the wrapping object; the argument is the replacer the inner factory has
    /// just created for the same formula.
    /// </summary>
    protected abstract INameReplacerInFormula Decorate(INameReplacerInFormula nameReplacer);
}
