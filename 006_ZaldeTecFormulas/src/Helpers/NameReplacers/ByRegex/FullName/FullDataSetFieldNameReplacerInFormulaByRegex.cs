/*
 * Rewrites data-set field references in a formula to bare field names. The pattern matches the
 * data set name in single quotes, optional whitespace, then the field name in square brackets.
 * Each match is replaced by the name alone.
 */
namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex.FullName
{
    internal sealed class FullDataSetFieldNameReplacerInFormulaByRegex : DataSetFieldNameReplacerInFormulaByRegex
    {

        #region Conruction

        public FullDataSetFieldNameReplacerInFormulaByRegex(string formula, string dataSetName) 
            : base(formula, dataSetName)
        {
        }

        #endregion

        #region Method: Override

        protected override string CreateRegexForFindName(string name)
        {
            // Both names are regex-escaped so they match literally; for data set "Sales" and name
            // "Total", this matches "'Sales'[Total]" and "'Sales' [Total]".
            return $"'{System.Text.RegularExpressions.Regex.Escape(_dataSetName)}'\\s*\\[{System.Text.RegularExpressions.Regex.Escape(name)}\\]";
        }

        protected override string CreateReplacementValue(string name)
        {
            return name;
        }

        #endregion
    }
}
