/*
 * Pass-through base for factory decorators: it keeps the wrapped factory and forwards every create
 * call to it unchanged, so subclasses override only the methods they need to alter.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Base;

/// <summary>
/// Базовый класс декоратор фабрики шаблонов замен имен формул
/// </summary>
public abstract class NameReplacerInFormulaFactoryDecoratorBase : INameReplacerInFormulaAbstractFactory
{
    protected readonly INameReplacerInFormulaAbstractFactory _nameReplacerFactory;


    public NameReplacerInFormulaFactoryDecoratorBase(
        INameReplacerInFormulaAbstractFactory nameReplacerFactory)
    {
        // A null inner factory throws ArgumentNullException here, so the create methods can call
        // it without further checks.
        ArgumentNullException.ThrowIfNull (nameReplacerFactory);

        _nameReplacerFactory = nameReplacerFactory;
    }

    /// <summary>
    /// Virtual so a subclass can wrap or cache the result; the base returns exactly what the inner
    /// factory gives.
    /// </summary>
    public virtual INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName)
        => _nameReplacerFactory.CreateDataSetFieldNameReplacer (formula, dataSetName);

    public virtual INameReplacerInFormula CreateDataSetNameReplacer(string formula)
        => _nameReplacerFactory.CreateDataSetNameReplacer (formula);

    public virtual INameReplacerInFormula CreateFormulaNameReplacer(string formula)
        => _nameReplacerFactory.CreateFormulaNameReplacer (formula);

    public virtual INameReplacerInFormula CreateVariableNameReplacer(string formula)
        => _nameReplacerFactory.CreateVariableNameReplacer (formula);
}
