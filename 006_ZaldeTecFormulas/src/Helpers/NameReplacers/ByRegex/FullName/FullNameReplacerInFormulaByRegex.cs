/*
 * Rewrites full-form references in a formula to bare names; only the variable type gets its own
 * pattern, and any other type uses the base class's pattern.
 */
namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex.FullName
{
    internal sealed class FullNameReplacerInFormulaByRegex : NameReplacerInFormulaByRegex
    {
        public FullNameReplacerInFormulaByRegex(string formula, TypeNameInFormula typeName) 
            : base(formula, typeName)
        {
        }

        protected override string CreateRegexForFindName(string name)
        {
            if (_typeName != TypeNameInFormula.Variable)
                return base.CreateRegexForFindName(name);
            // For name "x", this matches both "$(x)" and "$(=x)", since the equals sign is
            // optional.
            return @"\$\(=?" + System.Text.RegularExpressions.Regex.Escape(name) + @"\)";
        }

        protected override string CreateReplacementValue(string name)
        {
            return name;
        }
    }
}
