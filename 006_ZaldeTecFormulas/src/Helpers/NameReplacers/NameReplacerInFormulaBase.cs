/*
 * Holds the formula text shared by replacers: subclasses rewrite _formula on each replacement, and
 * Formula exposes the current, already-replaced text.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers;

internal abstract class NameReplacerInFormulaBase
    : INameReplacerInFormula
{
    /// <summary>
    /// Строка формулы с заменами
    /// </summary>
    protected String _formula;


    /// <summary>
    /// Формула со всеми заменами
    /// </summary>
    public virtual String Formula => _formula;


    public abstract Boolean ContainsNameInFormula(string name);


    public NameReplacerInFormulaBase(String formula)
    {
        // Null, empty or whitespace-only formulas throw here.
        ArgumentException.ThrowIfNullOrWhiteSpace (formula);

        _formula = formula;
    }

    
    public abstract void ReplaceNameInFormula(String oldName, String newName);
}
