/*
 * Tree-based replacer for dataset, formula or variable names. The TypeNameInFormula value is
 * passed unchecked to the NameFinderListener that each search creates.
 */
using ZaldeTec.Formulas.Listeners.NameFinders;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree
{
    internal sealed class NameReplacerInFormulaByTree : NameReplacerInFormulaByTreeBase
    {
        #region Members

        private readonly TypeNameInFormula _typeName;

        #endregion


        #region ctor

        public NameReplacerInFormulaByTree(string formula, TypeNameInFormula typeName) : base(formula)
        {
            _typeName = typeName;
        }

        #endregion


        #region NameReplacerInFormulaByTreeBase implementation

        protected override NameFinderListenerBase CreateParseTreeListenerForFindName(string name) => new NameFinderListener(name, _typeName);

        #endregion
    }
}
