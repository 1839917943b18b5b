using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Listeners.NameFinders;

/// <summary>
/// Базовый класс для прослушивателей поиска начальных индексов имени в формуле
/// </summary>
internal abstract class NameFinderListenerBase
    : FormulaParserBaseListener
{
    /// <summary>
    /// Для какого имени надо найти индексы имени (в формуле это может поле датасета, его само имя, имя переменной или формулы)
    /// </summary>
    protected readonly String _nameForFind;

    /// <summary>
    /// A set, so a position reached twice is recorded once. Its enumeration order is not
    /// guaranteed.
    /// </summary>
    protected readonly HashSet<Int32> _startIndexesForName;


    /// <summary>
    /// Индексы начала вхождений имени
    /// </summary>
    public IEnumerable<Int32> StartIndexesForName => _startIndexesForName;


    /// <summary>
    /// Each listener is built for one name and collects that name's positions during one walk.
    /// </summary>
    public NameFinderListenerBase(String nameForFind)
    {
        _nameForFind = nameForFind;
        _startIndexesForName = new HashSet<Int32> ();
    }
}
