/*
 * Builds the regex patterns and replacement texts for dataset, formula and variable names, chosen
 * by one TypeNameInFormula flag fixed at construction. Only the text the pattern consumes is
 * replaced, and lookbehind context stays in place.
 */
using System.Text.RegularExpressions;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex
{
    internal class NameReplacerInFormulaByRegex : NameReplacerInFormulaByRegexBase
    {
        #region Members

        protected readonly TypeNameInFormula _typeName;

        #endregion


        #region ctor

        public NameReplacerInFormulaByRegex(string formula, TypeNameInFormula typeName) : base(formula)
        {
            ValidateTypeName(typeName);

            _typeName = typeName;
        }

        #endregion


        #region Privates

        private static void ValidateTypeName(TypeNameInFormula typeName)
        {
            // x & (x - 1) clears the lowest set bit, so the result is zero only when at most one
            // bit is set. For example, Formula|Variable throws here. A zero value passes this
            // check but reaches the default arm of the switches below.
            bool isFlagOnlyOneSet = (typeName & (typeName - 1)) == 0;

            if (!isFlagOnlyOneSet)
            {
                throw new ArgumentException("Оne value must be set in enum flag.", nameof(typeName));
            }
        }

        #endregion


        #region NameReplacerInFormulaByRegexBase implementation

        protected override string CreateRegexForFindName(string name)
        {
            // Formula names are bracketed text that does not follow a quoted name, which leaves
            // dataset fields such as "'Sales' [Amount]" alone. Variables are a name plus ")" after
            // "$(" or "$(=". Renaming Rate to Tax turns "$(=Rate)" into "$(=Tax)".
            return _typeName switch
            {
                TypeNameInFormula.DataSet => $"'{Regex.Escape(name)}'",
                TypeNameInFormula.Formula => $@"(?<!'\s*)\[{Regex.Escape(name)}\]",
                TypeNameInFormula.Variable => $@"(?<=\$\(=?){Regex.Escape(name)}\)",
                _ => throw new NotImplementedException(_typeName.ToString())
            };
        }

        protected override string CreateReplacementValue(string name)
        {
            return _typeName switch
            {
                TypeNameInFormula.DataSet => "'" + name + "'",
                TypeNameInFormula.Formula => "[" + name + "]",
                TypeNameInFormula.Variable => name + ")",
                _ => throw new NotImplementedException(_typeName.ToString())
            };
        }

        #endregion
    }
}
