/*
 * Tree-based factory: dataset fields get a DataSetFieldNameReplacerInFormulaByTree, and the other
 * three kinds get a NameReplacerInFormulaByTree with the matching TypeNameInFormula value.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree
{
    public sealed class NameReplacerInFormulaByTreeFactory : INameReplacerInFormulaAbstractFactory
    {
        #region INameReplacerInFormulaAbstractFactory implementation

        public INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName) => new DataSetFieldNameReplacerInFormulaByTree(formula, dataSetName);

        public INameReplacerInFormula CreateDataSetNameReplacer(string formula) => new NameReplacerInFormulaByTree(formula, TypeNameInFormula.DataSet);

        public INameReplacerInFormula CreateFormulaNameReplacer(string formula) => new NameReplacerInFormulaByTree(formula, TypeNameInFormula.Formula);

        public INameReplacerInFormula CreateVariableNameReplacer(string formula) => new NameReplacerInFormulaByTree(formula, TypeNameInFormula.Variable);

        #endregion
    }
}
