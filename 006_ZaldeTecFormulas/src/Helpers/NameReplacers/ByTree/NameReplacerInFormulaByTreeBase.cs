using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Formulas.GardeBex.BaseParser;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.GardeBex.Listeners;
using ZaldeTec.Formulas.Listeners.NameFinders;

using Antlr4.Runtime.Tree;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;

/// <summary>
/// Базовый класс шаблона замены имен формул с использованием парсера и дерева АСТ (абстрактного синтаксического дерева)
/// </summary>
internal abstract class NameReplacerInFormulaByTreeBase
    : NameReplacerInFormulaBase
{
    /// <summary>
    /// Дерево парсинга формулы
    /// </summary>
    private IParseTree? _parseTree;

    /// <summary>
    /// Ошибки парсинга формулы
    /// </summary>
    /// <remarks>
    /// Будут использованы для определения ошибок синтаксиса, определяющих невалидность формулы.
    /// </remarks>
    private ErrorFormulaListener? _parseErrors;


    public NameReplacerInFormulaByTreeBase(String formula)
        : base (formula)
    {
    }


    /// <summary>
    /// Проверка наличия имени в формуле
    /// </summary>
    /// <param name="name">Имя для поиска</param>
    /// <returns>Наличие введенного имени в формуле</returns>
    public override Boolean ContainsNameInFormula(String name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace (name);

        // Parses the formula on the first call and throws FormulaSyntaxException when it has
        // syntax errors.
        return FindStartStartIndexesForName(name).Any ();
    }


    // Поиск индексов вхождений имени в формулу или ее части
    private IEnumerable<Int32> FindStartStartIndexesForName(String name)
    {
        // The tree is parsed once and reused for every name until a replacement clears it.
        if (_parseTree is null)
        {
            _parseErrors = new ErrorFormulaListener ();
            FormulaParser parser = BaseGenerator.CreateFormulaParser (_formula, _parseErrors);

            _parseTree = parser.expression ();
        }

        // Checked on every call, so a formula with syntax errors throws each time, not only on the
        // first parse.
        if (_parseErrors is not null && _parseErrors.HaveError)
        {
            throw new FormulaSyntaxException ($"An error occurred when parsing the formula \"{_formula}\" for searching start indexes of the name \"{name}\".");
        }

        // A fresh listener per search, since each one collects positions for a single name.
        NameFinderListenerBase listener = this.CreateParseTreeListenerForFindName (name);

        ParseTreeWalker.Default.Walk (listener: listener, t: _parseTree);

        return listener.StartIndexesForName;
    }


    // Создание прослушивателя дерева парсинга для поиска вхождений по имени. Подклассы возвращают свой прослушиватель.
    protected abstract NameFinderListenerBase CreateParseTreeListenerForFindName(String name);


    /// <summary>
    /// Замена имени в формуле
    /// </summary>
    /// <param name="oldName">Старое имя, которое надо заменить</param>
    /// <param name="newName">Новое имя, которое будет вместо старого</param>
    /// <remarks>
    /// Бросает FormulaSyntaxException если формула ошибочная по синтаксису
    /// </remarks>
    public override void ReplaceNameInFormula(String oldName, String newName)
    {
        // Null or whitespace names throw before any parsing.
        ArgumentException.ThrowIfNullOrWhiteSpace (oldName);
        ArgumentException.ThrowIfNullOrWhiteSpace (newName);

        // Positions come from the text before replacement and are all passed together in one call.
        IEnumerable<Int32> startIndexesForName = this.FindStartStartIndexesForName (oldName);
        if (startIndexesForName.Any ())
        {
            _formula = _formula.ReplaceAtByUnicodeCodePoints (oldName, newName, startIndexesForName, StringComparison.Ordinal);

            // Очищаем дерево и ошибки парсинга чтобы оно обновилось с новой формулой
            _parseTree = null;
            // Clearing both makes the next search reparse the new text. When nothing matched, the
            // cached tree is still valid and is kept.
            _parseErrors = null;
        }
    }
}
