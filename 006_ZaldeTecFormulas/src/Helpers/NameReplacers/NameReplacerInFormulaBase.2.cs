/*
 * Base for every replacer here. It holds the formula text, rejects null, empty or whitespace-only
 * input at construction, and lets subclasses overwrite the text as names are replaced.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers
{
    internal abstract class NameReplacerInFormulaBase : INameReplacerInFormula
    {
        #region Members

        protected string _formula;

        #endregion


        #region INameReplacerInFormula implementation

        public abstract bool ContainsNameInFormula(string name);

        public abstract void ReplaceNameInFormula(string oldName, string newName);

        #endregion


        #region ctor

        public NameReplacerInFormulaBase(string formula)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(formula);

            _formula = formula;
        }

        #endregion


        #region Properties

        /// <summary>
        /// Returns the current text, including earlier replacements. The lightweight factory
        /// matches cached replacers against this value.
        /// </summary>
        public virtual string Formula => _formula;

        #endregion
    }
}
