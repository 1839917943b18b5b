/*
 * Shared regex logic: subclasses build a pattern for a name and the text that replaces each match.
 * Searching and replacing both work on the formula text this instance holds.
 */
using System.Text.RegularExpressions;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex
{
    internal abstract class NameReplacerInFormulaByRegexBase : NameReplacerInFormulaBase
    {
        #region Private abstract methods

        protected abstract string CreateRegexForFindName(string name);

        protected abstract string CreateReplacementValue(string name);

        #endregion


        #region ctor

        public NameReplacerInFormulaByRegexBase(string formula) : base(formula)
        {
        }

        #endregion


        #region INameReplacerInFormula implementation

        public override bool ContainsNameInFormula(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            // The subclass escapes the name, so characters such as '.' or '[' inside a name are
            // matched literally.
            string regex = CreateRegexForFindName(name);

            return Regex.IsMatch(_formula, regex);
        }

        public override void ReplaceNameInFormula(string oldName, string newName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(oldName);
            ArgumentException.ThrowIfNullOrWhiteSpace(newName);

            string regex = CreateRegexForFindName(oldName);
            string replacementValue = CreateReplacementValue(newName);

            // Every match is replaced at once. The stored formula is overwritten, so Formula and
            // later calls see the new text. When nothing matches, the text is unchanged.
            _formula = Regex.Replace(_formula, regex, replacementValue);
        }

        #endregion
    }
}
