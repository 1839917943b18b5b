using ZaldeTec.Formulas.Listeners.NameFinders;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;

/// <summary>
/// Шаблон замены имен формул с использованием парсера и дерева АСТ (абстрактного синтаксического дерева)
/// </summary>
internal sealed class NameReplacerInFormulaByTree
    : NameReplacerInFormulaByTreeBase
{
    private readonly TypeNameInFormula _typeName;
    
    public NameReplacerInFormulaByTree(String formula, TypeNameInFormula typeName)
        : base (formula)
    {
        // Passed unchanged to every NameFinderListener, where it decides which kinds of
        // occurrences are found and replaced.
        _typeName  = typeName;
    }
    
    
    // Создание прослушивателя дерева парсинга для поиска вхождений по имени
    protected override NameFinderListenerBase
        CreateParseTreeListenerForFindName(String name)
        => new NameFinderListener(name, _typeName);
}
