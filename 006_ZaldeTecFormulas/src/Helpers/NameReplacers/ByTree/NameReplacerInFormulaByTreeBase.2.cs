/*
 * Finds names by parsing the formula once and walking the cached tree with a listener from the
 * subclass. Replacement swaps text at the start indexes the listener found and then drops the
 * cached tree.
 */
using Antlr4.Runtime.Tree;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Formulas.Listeners.NameFinders;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.GardeBex.Listeners;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree
{
    internal abstract class NameReplacerInFormulaByTreeBase : NameReplacerInFormulaBase
    {
        #region Members

        /// <summary>
        /// Parsed form of the current _formula. It is null until the first search and again after
        /// any replacement, so a search never walks a tree of older text.
        /// </summary>
        private IParseTree? _parseTree;

        #endregion


        #region Private abstract methods

        protected abstract NameFinderListenerBase CreateParseTreeListenerForFindName(string name);

        #endregion


        #region ctor

        public NameReplacerInFormulaByTreeBase(string formula) : base(formula)
        {
        }

        #endregion


        #region INameReplacerInFormula implementation

        public override bool ContainsNameInFormula(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            return FindStartStartIndexesForName(name).Any();
        }

        public override void ReplaceNameInFormula(string oldName, string newName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(oldName);
            ArgumentException.ThrowIfNullOrWhiteSpace(newName);

            // Indexes are taken from the current formula before any change, because they describe
            // the text at the moment of the walk.
            IEnumerable<int> startIndexes = FindStartStartIndexesForName(oldName);

            if (startIndexes.Any())
            {
                _formula = StringExtensions.ReplaceAtByUnicodeCodePoints(_formula, oldName, newName, startIndexes, StringComparison.Ordinal);
                // The old tree's positions no longer match the changed text, so the next search
                // must reparse. When nothing matched, the text is unchanged and the cached tree is
                // kept.
                _parseTree = null;
            }
        }

        #endregion


        #region Privates

        private IEnumerable<int> FindStartStartIndexesForName(string name)
        {
            if (_parseTree is null)
            {
                var errorListener = new ErrorFormulaListener();
                // The error listener is attached at creation, so syntax errors are recorded while
                // expression() parses.
                var parser = BaseGenerator.CreateFormulaParser(_formula, errorListener);
                _parseTree = parser.expression();

                if (errorListener.HaveError)
                {
                    throw new FormulaSyntaxException($"An error occurred when parsing the formula \"{_formula}\" for searching start indexes of the name \"{name}\".");
                }
            }

            var listener = CreateParseTreeListenerForFindName(name);
            // The walk fills the listener's index set, so StartIndexesForName is read only after
            // it ends.
            ParseTreeWalker.Default.Walk(listener, _parseTree);

            return listener.StartIndexesForName;
        }

        #endregion
    }
}
