/*
 * Base for parse-tree listeners that collect where one name starts. Subclasses add start indexes
 * to the set while a tree walk runs.
 */
using ZaldeTec.Formulas.GardeBex.BaseParser;
using System.Collections.Generic;

namespace ZaldeTec.Formulas.Listeners.NameFinders
{
    internal abstract class NameFinderListenerBase : FormulaParserBaseListener
    {
        #region Members

        protected readonly string _nameForFind;
        /// <summary>
        /// A set, so the same start reached more than once is stored once. Its enumeration order is
        /// not sorted.
        /// </summary>
        protected readonly HashSet<int> _startIndexesForName;

        #endregion


        #region ctor

        public NameFinderListenerBase(string nameForFind)
        {
            _nameForFind = nameForFind;
            _startIndexesForName = new HashSet<int>();
        }

        #endregion


        #region Properies

        /// <summary>
        /// Exposes the set itself rather than a copy, so it reflects every index added during the
        /// walk.
        /// </summary>
        public IEnumerable<int> StartIndexesForName => _startIndexesForName;

        #endregion
    }
}
