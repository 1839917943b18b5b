/*
 * Turns formula text into an AST: references are first expanded as text, then the text is parsed
 * with the ANTLR-generated FormulaParser and nodes are built with GenerateASTVisitor. Bracketed
 * public-expression references are expanded by the replacer passed to the constructor, in rounds
 * until none remain. Variable references are expanded by a function passed per call, recursively,
 * in either default or text mode. Every round re-parses the current text and throws
 * FormulaSyntaxException on parser errors, FormulaParsingReferenceNotFoundException when a name
 * yields an empty replacement, and FormulaParsingCycleReferenceDetectException when all names from
 * earlier rounds show up again. The full GetTree overload expands public expressions before
 * variable text and attaches a type visitor to the result.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Formulas.Exceptions;
using ErrorFormulaListener = ZaldeTec.Formulas.GardeBex.Listeners.ErrorFormulaListener;
using ZaldeTec.Formulas.Listeners;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.Formulas.BaseParser;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Formulas.Generators
{
    public sealed class FormulaGenerator
    {
        private readonly IStringLocalizer _localizer;

        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        /// <summary>
        /// Null when the generator is built without a replacer; ReplaceReferencePublicExpression
        /// then returns its input unchanged because its loop never runs.
        /// </summary>
        private readonly Func<string, string>? _referenceReplacer;

        /// <summary>
        /// Chains to the localizer-only constructor, so an instance built this way has no trace
        /// logger.
        /// </summary>
        public FormulaGenerator(IStringLocalizer localizer, Func<string, string> referenceReplacer)
            : this(localizer)
        {
            _referenceReplacer = referenceReplacer;
        }

        public FormulaGenerator(IStringLocalizer localizer, ITraceEventsLogger<TraceEventsLog>? traceLogger = null)
        {
            _localizer = localizer;

            _traceLogger = traceLogger;
        }

        /// <summary>
        /// Expands bracketed public-expression references round by round. Each round parses the
        /// text, collects the references, puts the replacer's result in parentheses in place of
        /// each one, and records the names in listSources; the loop stops when a round finds no
        /// reference. Example: '[A]*2' with A → 'x+1' becomes '(x+1)*2', and the next round finds
        /// no references and returns it.
        /// </summary>
        private string ReplaceReferencePublicExpression(string input, HashSet<string>? listSources = null)
        {
            using TraceEventsLogScope<TraceEventsLog> logsScope = _traceLogger
                .DeriveTraceEventsLogScope($"Replacing reference public expression");
            logsScope.Log($"Input: '{input}'");

            // The loop condition tests only that a replacer exists, not progress; leaving the loop
            // depends on the break when no references remain or on an exception.
            while (_referenceReplacer is not null)
            {
                listSources ??= new();

                ErrorFormulaListener errorListener = new ErrorFormulaListener();
                FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListener);
                ReferenceSourceListener sourceListener = new ReferenceSourceListener();
                ParseTreeWalker.Default.Walk(sourceListener, parser.expression());

                // Syntax errors are checked right after the walk, so a malformed round throws
                // before any substitution is made.
                if (errorListener.HaveError)
                {
                    throw new FormulaSyntaxException(errorListener.Errors.ToMessageString(_localizer));
                }

                if (sourceListener.RefTypes.Count <= 0)
                {
                    break;
                }

                // Cycle check, skipped in the first round: if every name recorded in earlier
                // rounds is referenced again, expansion would never end. Example: A expands to
                // text containing '[A]'; round two sees {A}, listSources is {A}, which is a
                // subset, so it throws with ['A'].
                if (listSources.Count > 0)
                {
                    HashSet<string> markerFieldSet = sourceListener.RefTypes.Select(x => x.NameSource).ToList()
                        .ToHashSet();

                    if (listSources.IsSubsetOf(markerFieldSet))
                    {
                        throw new FormulaParsingCycleReferenceDetectException(listSources.ToList());
                    }
                }

                // Each replacement is wrapped in parentheses so the expanded expression keeps its
                // grouping among the surrounding operators: '[A]*2' with A → 'x+1' gives
                // '(x+1)*2', not 'x+1*2'.
                var foundReferences = sourceListener.RefTypes.Select(x =>
                    new
                    {
                        Source = x.NameSource, x.StartPosition, x.EndPosition,
                        ReplaceText = $"({_referenceReplacer(x.NameSource)})"
                    }).ToList();

                if (foundReferences.Any(x => string.IsNullOrEmpty(x.ReplaceText)))
                {
                    throw new FormulaParsingReferenceNotFoundException(foundReferences.Where(x =>
                        string.IsNullOrEmpty(x.ReplaceText)).Select(x => x.Source).ToList());
                }

                // References are applied left to right, and each replacement shifts later
                // positions by its change in length; prevOffSet carries that running difference.
                int prevOffSet = 0;
                foreach (var reference in foundReferences.OrderBy(x => x.StartPosition))
                {
                    if (errorListener.HaveError)
                    {
                        throw new FormulaSyntaxException(reference.Source, errorListener.Errors.ToMessageString(_localizer));
                    }

                    // Example: in '[A]+[B]' with A → '1+2', the replacement '(1+2)' is 5 chars
                    // against 3 for '[A]', so prevOffSet becomes 2, and [B], reported at 4, is
                    // replaced at 6.
                    var startPosCalc = reference.StartPosition + prevOffSet;
                    string output = input.ReplaceAtByUnicodeCodePoints("[" + reference.Source + "]", reference.ReplaceText, startPosCalc, StringComparison.Ordinal);

                    prevOffSet = output.Length - input.Length + prevOffSet;
                    input = output;
                }

                // Names from this round join listSources so that the next round's cycle check can
                // compare against them.
                listSources.UnionWith(sourceListener.RefTypes.Select(x => x.NameSource).ToList());
            }

            return input;
        }

        /// <summary>
        /// Получить синтаксическое дерево по формуле
        /// </summary>
        /// <param name="formula">Формула</param>
        /// <param name="typeVisitor">Функция, позволяющая получить со стороны данные о типах данных узлов AST</param>
        /// <param name="funcReplaceVariableToExpression">Функция, содержащая выражения для подстановки переменных в формулу</param>
        public IASTNode GetTree(string formula, IASTNodeTypeVisitor typeVisitor,
            Func<string, string> funcReplaceVariableToExpression)
        {
            using TraceEventsLogScope<TraceEventsLog> logsScope = _traceLogger
                .DeriveTraceEventsLogScope($"Getting the expanded AST tree");
            logsScope.Log($"Input: '{formula}'");

            // A null or empty formula is rejected with ArgumentNullException in both cases.
            if (string.IsNullOrEmpty(formula))
            {
                throw new ArgumentNullException(nameof(formula));
            }

            // Public expressions are expanded before variable text, so variable references that a
            // public expression brings in are replaced as well.
            string newFormula = ReplaceReferencePublicExpression(formula);
            newFormula = ReplaceReferenceVariableText(newFormula, funcReplaceVariableToExpression);

            // The fully expanded text is parsed once more, with its own error listener, before the
            // tree is built.
            ErrorFormulaListener catcher = new ErrorFormulaListener();
            var formulaCtx = BaseGenerator.CreateFormulaParser(newFormula, catcher).expression();

            if (catcher.HaveError)
            {
                throw new FormulaSyntaxException(catcher.Errors.ToMessageString(_localizer));
            }

            // GenerateASTVisitor maps the parse tree to AST nodes; SetTypeVisitor then attaches
            // the caller's type visitor, and its result is what is returned.
            GenerateASTVisitor ast = new GenerateASTVisitor();
            var root = ast.Visit(formulaCtx);
            return root.SetTypeVisitor(typeVisitor);
        }

        /// <summary>
        /// Получить синтаксическое дерево по формуле
        /// </summary>
        /// <param name="formula">Формула</param>
        /// <param name="typeVisitor">Функция, позволяющая получить со стороны данные о типах данных узлов AST</param>
        public IASTNode GetTree(string formula, IASTNodeTypeVisitor typeVisitor)
        {
            // Builds the tree without variable substitution, then attaches the type visitor.
            return GetTree(formula).SetTypeVisitor(typeVisitor);
        }

        /// <summary>
        /// Получить синтаксическое дерево по формуле
        /// </summary>
        /// <param name="formula">Формула</param>
        /// <returns>Синтаксическое дерево, из представленной формулы</returns>
        public IASTNode GetTree(string formula)
        {
            using TraceEventsLogScope<TraceEventsLog> logsScope = _traceLogger
                .DeriveTraceEventsLogScope($"Getting the AST tree from formula");
            logsScope.Log($"Input: '{formula}'");

            if (string.IsNullOrEmpty(formula))
            {
                throw new ArgumentNullException(nameof(formula));
            }

            // Only public-expression references are expanded here; variable references stay in the
            // text and reach the parser as they are.
            string newFormula = ReplaceReferencePublicExpression(formula);

            ErrorFormulaListener catcher = new ErrorFormulaListener();
            var formulaCtx = BaseGenerator.CreateFormulaParser(newFormula, catcher).expression();

            if (catcher.HaveError)
            {
                throw new FormulaSyntaxException(catcher.Errors.ToMessageString(_localizer));
            }

            GenerateASTVisitor ast = new GenerateASTVisitor();
            var root = ast.Visit(formulaCtx);
            return root;
        }

        /// <summary>
        /// Получение дерева по переменной с учетом обработки ссылок на переменные
        /// </summary>
        /// <remarks>Избавляемся от переменной и получаем дерево с выражением переменной</remarks>
        /// <param name="variable">Переменная$Выражение</param>
        /// <param name="typeVisitor">Визитер типов данных для дерева выражения</param>
        /// <param name="variableReplacer">Функция, которая на вход принимает полное имя переменной, на выходе выдает формулу для подстановки в дерево</param>
        /// <returns>Дерево выражения без переменных</returns>
        public IASTNode GetTreeVariable(string variable, Func<string, string> variableReplacer,
            IASTNodeTypeVisitor typeVisitor)
        {
            using TraceEventsLogScope<TraceEventsLog> logsScope = _traceLogger
                .DeriveTraceEventsLogScope($"Getting tree variable");
            logsScope.Log($"Input: '{variable}'");

            // Variable references are expanded in default mode. The last recursive round has
            // already parsed the final text and thrown on any syntax error before returning it.
            string? preparedFormula = ReplaceReferenceVariable(variable, variableReplacer);

            var formulaCtx = BaseGenerator.CreateFormulaParser(preparedFormula).expression();
            GenerateASTVisitor ast = new GenerateASTVisitor();
            var root = ast.Visit(formulaCtx);
            return root.SetTypeVisitor(typeVisitor);
        }

        /// <summary>
        /// Replaces every variable reference with the text the function returns, then calls itself
        /// on the result until a parse finds no references; listSources carries names across calls
        /// for cycle detection. Unlike public expressions, replacements here are inserted without
        /// parentheses.
        /// </summary>
        public string ReplaceReferenceVariable(string input, Func<string, string> funcReplaceVariableToExpression,
            HashSet<string>? listSources = null)
        {
            using TraceEventsLogScope<TraceEventsLog> logsScope = _traceLogger
                .DeriveTraceEventsLogScope($"Replacing variable references");
            logsScope.Log($"Input: '{input}'");

            listSources ??= new();
            ErrorFormulaListener errorListener = new ErrorFormulaListener();
            FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListener);
            VariableReferenceListener variableListener = new VariableReferenceListener();
            ParseTreeWalker.Default.Walk(variableListener, parser.expression());

            if (errorListener.HaveError)
            {
                throw new FormulaSyntaxException(errorListener.Errors.ToMessageString(_localizer));
            }

            // Base case of the recursion: no references means the text is fully expanded and has
            // already been parsed without errors.
            if (variableListener.RefTypes.Count == 0)
            {
                return input;
            }

            //detect cyclic in external variable expressions 
            if (listSources.Count > 0)
            {
                HashSet<string> markerFieldSet =
                    variableListener.RefTypes.Select(x => x.NameSource).ToList().ToHashSet();

                // Same subset check as for public expressions: it throws once every name expanded
                // in earlier calls is referenced again.
                if (listSources.IsSubsetOf(markerFieldSet))
                {
                    throw new FormulaParsingCycleReferenceDetectException(listSources.ToList());
                }
            }

            var foundReferences = variableListener.RefTypes.Select(x =>
                new
                {
                    x.OriginalText, Source = x.NameSource, x.StartPosition, x.EndPosition,
                    ReplaceText = funcReplaceVariableToExpression(x.NameSource)
                }).ToList();
            // All names with a null or empty replacement are gathered into one exception rather
            // than failing on the first one.
            if (foundReferences.Any(x => string.IsNullOrEmpty(x.ReplaceText)))
            {
                throw new FormulaParsingReferenceNotFoundException(foundReferences.Where(x =>
                    string.IsNullOrEmpty(x.ReplaceText)).Select(x => x.Source).ToList());
            }

            foreach (var reference in foundReferences)
            {
                // string.Replace swaps every occurrence of the reference's original text, not only
                // the one at StartPosition, so positions are not used here, and repeated
                // references are all covered by the first match.
                input = input.Replace(reference.OriginalText, reference.ReplaceText);
            }

            listSources.UnionWith(variableListener.RefTypes.Select(x => x.NameSource).ToList());

            //recurse call
            return ReplaceReferenceVariable(input, funcReplaceVariableToExpression, listSources);
        }

        /// <summary>
        /// Performs the same recursive expansion as ReplaceReferenceVariable, but the listener runs
        /// in its VariableText mode to collect references; GetTree with a replacement function
        /// relies on this method.
        /// </summary>
        public string ReplaceReferenceVariableText(string input, Func<string, string> funcReplaceVariableToExpression,
            HashSet<string>? listSources = null)
        {
            using TraceEventsLogScope<TraceEventsLog> logsScope = _traceLogger
                .DeriveTraceEventsLogScope($"Replacing variable expressions in text mode");
            logsScope.Log($"Input: '{input}'");

            listSources ??= new();

            ErrorFormulaListener errorListener = new ErrorFormulaListener();
            FormulaParser parser = BaseGenerator.CreateFormulaParser(input, errorListener);
            VariableReferenceListener variableListener =
                new VariableReferenceListener(VariableReferenceListener.VariableType.VariableText);
            ParseTreeWalker.Default.Walk(variableListener, parser.expression());

            if (errorListener.HaveError)
            {
                throw new FormulaSyntaxException(errorListener.Errors.ToMessageString(_localizer));
            }

            if (variableListener.RefTypes.Count == 0)
            {
                return input;
            }

            //detect cyclic in external variable expressions 
            if (listSources.Count > 0)
            {
                HashSet<string> markerFieldSet =
                    variableListener.RefTypes.Select(x => x.NameSource).ToList().ToHashSet();

                if (listSources.IsSubsetOf(markerFieldSet))
                {
                    throw new FormulaParsingCycleReferenceDetectException(listSources.ToList());
                }
            }

            var foundReferences = variableListener.RefTypes.Select(x =>
                new
                {
                    x.OriginalText, Source = x.NameSource, x.StartPosition, x.EndPosition,
                    ReplaceText = funcReplaceVariableToExpression(x.NameSource)
                }).ToList();
            if (foundReferences.Any(x => string.IsNullOrEmpty(x.ReplaceText)))
            {
                throw new FormulaParsingReferenceNotFoundException(foundReferences.Where(x =>
                    string.IsNullOrEmpty(x.ReplaceText)).Select(x => x.Source).ToList());
            }

            foreach (var reference in foundReferences)
            {
                // As above, each original text is replaced at every occurrence, without
                // parentheses.
                input = input.Replace(reference.OriginalText, reference.ReplaceText);
            }

            // The recorded names let the next recursive call detect a cycle.
            listSources.UnionWith(variableListener.RefTypes.Select(x => x.NameSource).ToList());

            //recurse call
            return ReplaceReferenceVariableText(input, funcReplaceVariableToExpression, listSources);
        }
    }
}
