/*
 * Turns formula text into an AST, optionally after expanding named references into their
 * definition text first. The constructor merges the variable and public-formula tables into one
 * reference table that every expansion and the cycle check read from. When that table has entries,
 * expansion first runs CheckCycleReference over the references reachable from the input. It then
 * repeatedly parses the text, collects references with ReferenceSourceListener and splices in
 * parenthesized definitions until none is left. The result is parsed again, checked for syntax
 * errors through ErrorFormulaListener and turned into nodes by GenerateASTVisitor, with the
 * caller's type visitor attached where one is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.BaseParser;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Listeners;
using ZaldeTec.Formulas.GardeBex.Visitors;
using Microsoft.Extensions.Localization;
using static ZaldeTec.Core.Infrastructure.Extensions.StringExtensions;

namespace ZaldeTec.Formulas.GardeBex.Generators
{
    /// <summary>
    /// Represents a formula generator that performs syntax analysis of an input string and generates a tree structure of expressions (AST).
    /// </summary>
    public sealed class FormulaGenerator
    {
        private readonly IStringLocalizer _localizer;
        /// <summary>
        /// Variable titles mapped to their definition text; never null after construction because a
        /// null argument is replaced by an empty dictionary.
        /// </summary>
        private readonly IDictionary<string, string> _variablesTitleToFormulaText;
        /// <summary>
        /// Public formula titles mapped to their definition text, defaulted to empty in the same
        /// way.
        /// </summary>
        private readonly IDictionary<string, string> _publicFormulaTitleToFormulaText;
        /// <summary>
        /// Single lookup table built from both dictionaries above; every replacement and cycle
        /// check resolves reference names here, so a name missing from it ends in
        /// FormulaParsingReferenceNotFoundException.
        /// </summary>
        private readonly Dictionary<string, string> _referencesTitleToFormulaText = new();
        /// <summary>
        /// May be null when the caller passes no logger.
        /// </summary>
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="localizer">Object for localization of messages</param>
        /// <param name="variablesTitleToFormulaText">The variables to expressions lambda table is used for variable replacement in the expression</param>
        /// <param name="publicFormulaTitleToFormulaText">Source public expressions dictionary</param>
        public FormulaGenerator(IStringLocalizer localizer, IDictionary<string, string>? variablesTitleToFormulaText, IDictionary<string, string>? publicFormulaTitleToFormulaText, ITraceEventsLogger<TraceEventsLog>? traceLogger = null)
        {
            _localizer = localizer;
            _variablesTitleToFormulaText = variablesTitleToFormulaText!;
            _publicFormulaTitleToFormulaText = publicFormulaTitleToFormulaText!;
            _traceLogger = traceLogger!;
            // Null dictionaries become empty ones so the AddRange calls below and later lookups
            // need no null checks.
            if (_variablesTitleToFormulaText == null)
            {
                _variablesTitleToFormulaText = new Dictionary<string, string>();
            }

            if (_publicFormulaTitleToFormulaText == null)
            {
                _publicFormulaTitleToFormulaText = new Dictionary<string, string>();
            }

            // Variables are added before public formulas; with no entries from either, the
            // replacement methods return their input unchanged.
            _referencesTitleToFormulaText.AddRange(_variablesTitleToFormulaText);
            _referencesTitleToFormulaText.AddRange(_publicFormulaTitleToFormulaText);
        }

        /// <summary>
        /// The syntax parsing method of the formula and giving the tree structure of expressions (AST).
        /// </summary>
        /// <param name="formula">Formula source</param>
        /// <param name="typeVisitor">Overriding code for each tree object AST</param>
        /// <returns>Return the tree structure of expressions (AST)</returns>
        /// <exception cref="ArgumentNullException"><paramref name="formula" />null</exception>
        /// <exception cref="FormulaParsingReferenceNotFoundException">A reference in the formula was not found.</exception>
        public IASTNode GetTree(string formula, IASTNodeTypeVisitor typeVisitor)
        {
            using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope($"Getting the expanded AST tree");
            traceLogScope.Log($"Input: '{formula}'");
            // An empty string is rejected with ArgumentNullException just as null is.
            if (string.IsNullOrEmpty(formula))
            {
                throw new ArgumentNullException(nameof(formula));
            }

            // References are expanded before parsing, so the tree is built from the fully
            // substituted text, not the formula as written; cycle and missing-reference exceptions
            // come from this step.
            string input = ReplaceReferenceToExpression(formula);

            var errorListeners = new ErrorFormulaListener();
            FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListeners);
            FormulaParser.ExpressionContext tree = parser.expression();
            // Errors are collected by the listener during the parse and reported together as one
            // localized message.
            if (errorListeners.HaveError)
            {
                throw new FormulaSyntaxException(errorListeners.Errors.ToMessageString(_localizer));
            }

            var visitor = new GenerateASTVisitor();
            // The caller's type visitor is attached to the root of the built tree before it is
            // returned.
            return visitor.Visit(tree).SetTypeVisitor(typeVisitor);
        }

        /// <summary>
        /// The syntax parsing method of the formula and giving the tree structure of expressions (AST).
        /// </summary>
        /// <param name="formula">Formula source</param>
        /// <returns>Return the tree structure of expressions (AST)</returns>
        /// <exception cref="ArgumentNullException"><paramref name="formula" />null</exception>
        public IASTNode GetTree(string formula)
        {
            using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope($"Getting the AST tree from formula");
            traceLogScope.Log($"Input: '{formula}'");
            if (string.IsNullOrEmpty(formula))
            {
                throw new ArgumentNullException(nameof(formula));
            }

            // Unlike the overload above, references are not expanded, so they stay in the tree as
            // written.
            var errorListeners = new ErrorFormulaListener();
            FormulaParser parser = BaseGenerator.CreateFormulaParser(formula, errorListeners);
            FormulaParser.ExpressionContext tree = parser.expression();
            if (errorListeners.HaveError)
            {
                throw new FormulaSyntaxException(errorListeners.Errors.ToMessageString(_localizer));
            }

            var visitor = new GenerateASTVisitor();
            // The tree is returned without a type visitor attached.
            return visitor.Visit(tree);
        }

        /// <summary>
        /// A method for parsing the syntax of a variable expression and bringing it to an absolutely equivalent expression.
        /// </summary>
        /// <param name="variable">Variable name value</param>
        /// <param name="typeVisitor">Overriding code for each tree object AST</param>
        /// <returns>An absolutely equivalent expression for a variable in the form of an AST tree</returns>
        public TreeVariableResult GetTreeVariableConst(string variable, IASTNodeTypeVisitor typeVisitor)
        {
            using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope($"Getting tree variable");
            traceLogScope.Log($"Input: '{variable}'");
            // Constant-style references are expanded here too, because the replacement method asks
            // for VariableConstant as well as VariableText references.
            string input = ReplaceVariableConstantToExpression(variable);

            // No ErrorFormulaListener is passed here; syntax errors are only checked inside the
            // replacement loop, which is skipped when the reference table is empty.
            FormulaParser parser = BaseGenerator.CreateFormulaParser(input);
            FormulaParser.ExpressionContext tree = parser.expression();

            var visitor = new GenerateASTVisitor();
            return new TreeVariableResult
            {
                Variable = input,
                Node = visitor.Visit(tree).SetTypeVisitor(typeVisitor)
            };
        }

        /// <summary>
        /// Pairs the fully expanded text with the tree built from it, so callers get both the
        /// substituted expression and its AST.
        /// </summary>
        public class TreeVariableResult
        {
            public IASTNode Node { get; set; }

            public string Variable { get; set; }
        }

        /// <summary>
        /// Replacing references to an expression.
        /// </summary>
        /// <param name="input">Expression</param>
        /// <returns>The resulting expression after replacing references to the expression.</returns>
        private string ReplaceReferenceToExpression(string input)
        {
            using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope($"Replacing reference in formula to expression");
            traceLogScope.Log($"Input: '{input}'");
            // With no references defined nothing can be expanded, so the text is returned as is,
            // without even a syntax check.
            if(_referencesTitleToFormulaText?.Count == 0)
            {
                return input;
            }

            // The references reachable from the input are checked first; this is what keeps the
            // loop below from expanding self-referencing definitions forever.
            if (CheckCycleReference(input))
            {
                throw new FormulaParsingCycleReferenceDetectException(new List<string>(1) { input });
            }

            // Each pass replaces the references found in the current text; the inserted
            // definitions may hold references of their own, so the text is parsed again until a
            // pass finds none.
            while (true)
            {
                var errorListeners = new ErrorFormulaListener();
                FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListeners);
                // Only VariableText references are collected in this method.
                var refExpListener = new ReferenceSourceListener(ReferenceSourceListener.VariableType.VariableText);

                ParseTreeWalker.Default.Walk(refExpListener, parser.expression());
                if (errorListeners.HaveError)
                {
                    throw new FormulaSyntaxException(errorListeners.Errors.ToMessageString(_localizer));
                }

                if (refExpListener.RefTypes.Count <= 0)
                {
                    break;
                }

                // Each definition is wrapped in parentheses to keep its precedence: a reference to
                // '1+2' inside 'x*2' becomes '(1+2)*2', not '1+2*2'. A missing name yields an
                // empty ReplaceText, which a found name cannot give because of the parentheses.
                var letsReplace = refExpListener.RefTypes.Select(x => new
                {
                    x.OriginalText, x.StartPosition, x.EndPosition,
                    ReplaceText = _referencesTitleToFormulaText.ContainsKey(x.NameSource) ? "(" + _referencesTitleToFormulaText[x.NameSource] + ")" : string.Empty
                }).ToList();
                // All missing names from this pass are reported together by their original text
                // before any replacement is made.
                if (letsReplace.Exists(x => string.IsNullOrEmpty(x.ReplaceText)))
                {
                    throw new FormulaParsingReferenceNotFoundException(letsReplace.Where(x => string.IsNullOrEmpty(x.ReplaceText))
                        .Select(x => x.OriginalText).ToList());
                }

                // Positions come from the parse of the unchanged text, so shift adds up how much
                // earlier replacements have lengthened or shortened it. Example: references at 2
                // and 10, the first of length 3 replaced by the 7-character '(1 + 2)', give shift
                // 4, so the second is replaced at 14.
                int shift = 0;
                // Sorting by start position is needed so the accumulated shift only applies to
                // references that lie after the ones already replaced.
                foreach (var let in letsReplace.OrderBy(x => x.StartPosition))
                {
                    int startOfPlace = let.StartPosition + shift;
                    string newInput = input.ReplaceAtByUnicodeCodePoints(let.OriginalText, let.ReplaceText, startOfPlace);
                    shift = newInput.Length - input.Length + shift;
                    input = newInput;
                }
            }

            return input;
        }

        /// <summary>
        /// Replacing constants and references to an expression.
        /// </summary>
        /// <param name="input">Expression</param>
        /// <returns>The resulting expression after replacing constants and references to the expression.</returns>
        private string ReplaceVariableConstantToExpression(string input)
        {
            using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope($"Replacing reference in formula to expression");
            traceLogScope.Log($"Input: '{input}'");
            if (_referencesTitleToFormulaText?.Count == 0)
            {
                return input;
            }

            if (CheckCycleReference(input))
            {
                throw new FormulaParsingCycleReferenceDetectException(new List<string>(1) { input });
            }

            while (true)
            {
                var errorListeners = new ErrorFormulaListener();
                FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListeners);
                // Same loop as ReplaceReferenceToExpression, except that VariableConstant
                // references are expanded as well as VariableText ones.
                var refExpListener = new ReferenceSourceListener(ReferenceSourceListener.VariableType.VariableConstant | ReferenceSourceListener.VariableType.VariableText);

                ParseTreeWalker.Default.Walk(refExpListener, parser.expression());
                if (errorListeners.HaveError)
                {
                    throw new FormulaSyntaxException(errorListeners.Errors.ToMessageString(_localizer));
                }

                if (refExpListener.RefTypes.Count <= 0)
                {
                    break;
                }

                var letsReplace = refExpListener.RefTypes.Select(x => new
                {
                    x.OriginalText, x.StartPosition, x.EndPosition,
                    ReplaceText = _referencesTitleToFormulaText.ContainsKey(x.NameSource) ? "(" + _referencesTitleToFormulaText[x.NameSource] + ")" : string.Empty
                }).ToList();
                if (letsReplace.Exists(x => string.IsNullOrEmpty(x.ReplaceText)))
                {
                    throw new FormulaParsingReferenceNotFoundException(letsReplace.Where(x => string.IsNullOrEmpty(x.ReplaceText))
                        .Select(x => x.OriginalText).ToList());
                }

                int shift = 0;
                foreach (var let in letsReplace.OrderBy(x => x.StartPosition))
                {
                    int startOfPlace = let.StartPosition + shift;
                    string newInput = input.ReplaceAtByUnicodeCodePoints(let.OriginalText, let.ReplaceText, startOfPlace);
                    shift = newInput.Length - input.Length + shift;
                    input = newInput;
                }
            }

            return input;
        }

        /// <summary>
        /// Detection of references to itself in sources.
        /// </summary>
        /// <param name="input">Expression</param>
        /// <param name="recursionPath">Non-cyclic replica pass path</param>
        /// <returns>True in case of cyclic reference.</returns>
        public bool CheckCycleReference(string input, Stack<string> recursionPath = null)
        {
            // Also called by the replacement methods before their loops; with an empty table there
            // is nothing to follow.
            if (_referencesTitleToFormulaText?.Count == 0)
            {
                return false;
            }

            // The stack holds the reference names on the current path from the top-level input,
            // not every name visited.
            if (recursionPath == null)
            {
                recursionPath = new Stack<string>();
            }

            var errorListeners = new ErrorFormulaListener();
            FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListeners);
            var refExpListener = new ReferenceSourceListener(ReferenceSourceListener.VariableType.VariableConstant | ReferenceSourceListener.VariableType.VariableText);

            ParseTreeWalker.Default.Walk(refExpListener, parser.expression());
            if (errorListeners.HaveError)
            {
                // A syntax error in the input or in any definition reached through it is thrown
                // from here.
                throw new FormulaSyntaxException(errorListeners.Errors.ToMessageString(_localizer));
            }

            if (refExpListener.RefTypes.Count > 0)
            {
                // Names are resolved as in the replacement methods, so an unknown reference throws
                // FormulaParsingReferenceNotFoundException before any cycle is reported.
                var ln = refExpListener.RefTypes.Select(x => new
                {
                    x.NameSource, x.OriginalText, x.StartPosition, x.EndPosition,
                    ReplaceText = _referencesTitleToFormulaText.ContainsKey(x.NameSource) ? "(" + _referencesTitleToFormulaText[x.NameSource] + ")" : string.Empty
                }).ToList();
                if (ln.Exists(x => string.IsNullOrEmpty(x.ReplaceText)))
                {
                    throw new FormulaParsingReferenceNotFoundException(ln.Where(x => string.IsNullOrEmpty(x.ReplaceText))
                        .Select(x => x.OriginalText).ToList());
                }

                foreach (var x in ln.OrderBy(x => x.StartPosition))
                {
                    // A name already on its own path means a cycle. Example: A defined as 'B+C', B
                    // as 'C', C as 'A': checking 'A' pushes A, B, C in turn, then finds A on the
                    // stack and returns true.
                    if (recursionPath.Contains(x.NameSource))
                    {
                        return true;
                    }
                    // Depth-first: the name is pushed, its definition is checked recursively, then
                    // popped, so a name reached by two separate paths, such as C from both A and B
                    // when C is '1', is not taken as a cycle.
                    recursionPath.Push(x.NameSource);

                    bool result = CheckCycleReference(x.ReplaceText, recursionPath);

                    recursionPath.Pop();

                    // The first cycle found stops the search; otherwise the remaining references
                    // are followed in order of position.
                    if (result)
                    {
                        return true;
                    }
                }
            }
            // Reached when there are no references, or none leads back onto its own path.
            return false;
        }
    }
}
