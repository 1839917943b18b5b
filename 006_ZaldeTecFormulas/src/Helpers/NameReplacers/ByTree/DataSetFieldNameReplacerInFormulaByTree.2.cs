/*
 * Finds a field name by walking the parse tree with a DataSetFieldNameFinderListener tied to one
 * dataset name. Parsing, caching and index-based replacement live in the tree base class.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.Listeners.NameFinders;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree
{
    internal sealed class DataSetFieldNameReplacerInFormulaByTree : NameReplacerInFormulaByTreeBase, IDataSetFieldNameReplacer
    {
        #region Members

        private string _dataSetName;

        #endregion


        #region ctor

        public DataSetFieldNameReplacerInFormulaByTree(string formula, string dataSetName) : base(formula)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dataSetName);

            _dataSetName = dataSetName;
        }

        #endregion


        #region IDataSetFieldNameReplacer implementation

        public string DatasetName
        {
            get => _dataSetName;
            // The setter does not revalidate the name. Because a listener is built on every
            // search, a new dataset name takes effect on the next search without reparsing.
            set => _dataSetName = value;
        }

        #endregion


        #region NameReplacerInFormulaByTreeBase implementation

        /// <summary>
        /// The listener reads _dataSetName when it is created, so it always uses the current
        /// DatasetName.
        /// </summary>
        protected override NameFinderListenerBase CreateParseTreeListenerForFindName(string name) => new DataSetFieldNameFinderListener(name, _dataSetName);

        #endregion
    }
}
