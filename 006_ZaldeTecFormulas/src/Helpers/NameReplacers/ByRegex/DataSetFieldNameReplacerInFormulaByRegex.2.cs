/*
 * Finds and renames a bracketed field name only where it directly follows one quoted dataset name.
 * Matching and replacing come from the regex base class, and this class supplies only the pattern
 * and the replacement text.
 */
using System.Text.RegularExpressions;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex
{
    internal class DataSetFieldNameReplacerInFormulaByRegex : NameReplacerInFormulaByRegexBase, IDataSetFieldNameReplacer
    {
        #region Members

        protected string _dataSetName;

        #endregion


        #region ctor

        public DataSetFieldNameReplacerInFormulaByRegex(string formula, string dataSetName) : base(formula)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(dataSetName);

            _dataSetName = dataSetName;
        }

        #endregion


        #region IDataSetFieldNameReplacer implementation

        public string DatasetName
        {
            get => _dataSetName;
            set => _dataSetName = value;
        }

        #endregion


        #region NameReplacerInFormulaByRegexBase implementation

        /// <summary>
        /// The lookbehind needs the quoted dataset name, then optional whitespace, before the
        /// field. With dataset Sales, "'Sales' [Amount]" matches "[Amount]", and "[Amount]" alone
        /// does not. Because the lookbehind text is not consumed, the replacement only has to
        /// rebuild the brackets.
        /// </summary>
        protected override string CreateRegexForFindName(string name) => $@"(?<='{Regex.Escape(_dataSetName)}'\s*)\[{Regex.Escape(name)}\]";

        protected override string CreateReplacementValue(string name) => "[" + name + "]";

        #endregion
    }
}
