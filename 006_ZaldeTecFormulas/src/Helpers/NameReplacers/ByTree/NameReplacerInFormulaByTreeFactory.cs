using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;

/// <summary>
/// Фабрика шаблонов замены имен формул использующих парсер и дерево АСТ (абстрактное синтаксическое дерево)
/// </summary>
public sealed class NameReplacerInFormulaByTreeFactory
    : INameReplacerInFormulaAbstractFactory
{
    /// <summary>
    /// Each call creates a new replacer; reuse per formula is left to the lightweight decorator.
    /// </summary>
    public INameReplacerInFormula CreateDataSetFieldNameReplacer(String formula, String dataSetName)
        => new DataSetFieldNameReplacerInFormulaByTree(formula, dataSetName);


    /// <summary>
    /// Создание шаблона замены имен формул использующих парсер ANTLR и дерево абстрактного синтаксиса
    /// </summary>
    /// <param name="formula">Содержимое формулы</param>
    /// <returns>Шаблон замены имен</returns>
    public INameReplacerInFormula CreateDataSetNameReplacer(String formula)
        => new NameReplacerInFormulaByTree (formula, TypeNameInFormula.DataSet);


    /// <summary>
    /// Each replacer here gets a single flag, so it matches only that kind: a formula replacer
    /// leaves equal dataset, field and variable names untouched.
    /// </summary>
    public INameReplacerInFormula CreateFormulaNameReplacer(String formula)
        => new NameReplacerInFormulaByTree (formula, TypeNameInFormula.Formula);


    public INameReplacerInFormula CreateVariableNameReplacer(String formula)
        => new NameReplacerInFormulaByTree (formula, TypeNameInFormula.Variable);
}
