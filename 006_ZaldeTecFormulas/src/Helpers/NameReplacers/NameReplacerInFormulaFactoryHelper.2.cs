using ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex;
using ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers
{
    /// <summary>
    /// Chooses between the regex implementation used in SQL mode and the parse-tree implementation
    /// used otherwise.
    /// </summary>
    public static class NameReplacerInFormulaFactoryHelper
    {
        /// <summary>
        /// Return factory for creation name replacer by sql mode.
        /// <para>If SqlMode is true, creates and returns a regular expression factory, otherwise a factory based on an antlr tree.</para>
        /// </summary>
        /// <param name="isSqlMode"></param>
        /// <param name="factoryByRegex">
        /// SQL mode implementation.
        /// <para>Use this parameter for conserve instance and get a quick conversion text formulas.</para>
        /// </param>
        /// <param name="factoryByTree">
        /// Normal mode implementation.
        /// <para>Use this parameter for conserve instance and get a quick conversion text formulas.</para>
        /// </param>
        /// <returns>Returns INameReplacerInFormulaAbstractFactory instance</returns>
        public static INameReplacerInFormulaAbstractFactory ResolveFactoryBySqlMode(bool isSqlMode,
                                                                ref INameReplacerInFormulaAbstractFactory? factoryByRegex,
                                                                ref INameReplacerInFormulaAbstractFactory? factoryByTree)
        {
            // The factories are created lazily and written back through ref, so the caller keeps
            // one instance per mode across calls instead of allocating a new factory for every
            // formula.
            if (isSqlMode)
            {
                factoryByRegex ??= new NameReplacerInFormulaByRegexFactory();
                return factoryByRegex;
            }
            else
            {
                factoryByTree ??= new NameReplacerInFormulaByTreeFactory();
                return factoryByTree;
            }
        }
    }
}
