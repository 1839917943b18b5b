/*
 * Regex-based factory: dataset fields get a DataSetFieldNameReplacerInFormulaByRegex. Dataset,
 * formula and variable names get a NameReplacerInFormulaByRegex with exactly one flag, which
 * satisfies its single-flag check.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex
{
    public sealed class NameReplacerInFormulaByRegexFactory : INameReplacerInFormulaAbstractFactory
    {
        #region INameReplacerInFormulaAbstractFactory implementation

        public INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName) => new DataSetFieldNameReplacerInFormulaByRegex(formula, dataSetName);

        public INameReplacerInFormula CreateDataSetNameReplacer(string formula) => new NameReplacerInFormulaByRegex(formula, TypeNameInFormula.DataSet);

        public INameReplacerInFormula CreateFormulaNameReplacer(string formula) => new NameReplacerInFormulaByRegex(formula, TypeNameInFormula.Formula);

        public INameReplacerInFormula CreateVariableNameReplacer(string formula) => new NameReplacerInFormulaByRegex(formula, TypeNameInFormula.Variable);

        #endregion
    }
}
