/*
 * Regex-based factory that builds its replacers from the
 * FullDataSetFieldNameReplacerInFormulaByRegex and FullNameReplacerInFormulaByRegex classes.
 * Dataset, formula and variable names each map to one TypeNameInFormula value, and dataset fields
 * go to their own class.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex.FullName
{
    public sealed class FullNameReplacerInFormulaByRegexFactory : INameReplacerInFormulaAbstractFactory
    {
        #region INameReplacerInFormulaAbstractFactory implementation

        public INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName) => new FullDataSetFieldNameReplacerInFormulaByRegex(formula, dataSetName);

        public INameReplacerInFormula CreateDataSetNameReplacer(string formula) => new FullNameReplacerInFormulaByRegex(formula, TypeNameInFormula.DataSet);

        public INameReplacerInFormula CreateFormulaNameReplacer(string formula) => new FullNameReplacerInFormulaByRegex(formula, TypeNameInFormula.Formula);

        public INameReplacerInFormula CreateVariableNameReplacer(string formula) => new FullNameReplacerInFormulaByRegex(formula, TypeNameInFormula.Variable);

        #endregion
    }
}
