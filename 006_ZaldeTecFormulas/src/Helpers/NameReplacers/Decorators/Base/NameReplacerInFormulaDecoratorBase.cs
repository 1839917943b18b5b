using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Base;

/// <summary>
/// Базового класса декоратор для шаблонов замен имен формул
/// </summary>
public abstract class NameReplacerInFormulaDecoratorBase
    : INameReplacerInFormula
{
    /// <summary>
    /// Содержимое формулы
    /// </summary>
    public String Formula => _nameReplacer.Formula;

    /// <summary>
    /// Formula is read from this replacer on every access, so it stays in step with replacements.
    /// This is also what lets the lightweight factory's lookup by Formula work through decorators.
    /// </summary>
    protected readonly INameReplacerInFormula _nameReplacer;


    public NameReplacerInFormulaDecoratorBase(INameReplacerInFormula nameReplacer)
    {
        ArgumentNullException.ThrowIfNull (nameReplacer);

        _nameReplacer = nameReplacer;
    }


    /// <summary>
    /// Проверка наличия имени в формуле
    /// </summary>
    /// <param name="name">Имя для поиска</param>
    /// <returns>Наличие введенного имени в формуле</returns>
    public virtual Boolean ContainsNameInFormula(String name) =>
        _nameReplacer.ContainsNameInFormula (name);
    
    
    /// <summary>
    /// Virtual so a decorator can intercept only the calls it needs.
    /// </summary>
    public virtual void ReplaceNameInFormula(String oldName, String newName) =>
        _nameReplacer.ReplaceNameInFormula (oldName, newName);
}
