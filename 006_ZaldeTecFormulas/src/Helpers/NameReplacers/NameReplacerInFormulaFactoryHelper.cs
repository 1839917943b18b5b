/*
 * Picks the regex-based factory in SQL mode and the parse-tree factory otherwise, creating each
 * one lazily.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex;
using ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers;

public static class NameReplacerInFormulaFactoryHelper
{
    // Создание фабрики в зависимости от режима выполнения: SQL по регуляркам иначе по дереву ANTLR
    public static INameReplacerInFormulaAbstractFactory ResolveFactoryBySqlMode(
        Boolean isSqlMode,
        ref INameReplacerInFormulaAbstractFactory? factoryByRegex,
        ref INameReplacerInFormulaAbstractFactory? factoryByTree)
    {
        // The ref arguments act as the caller's cache: ??= stores a new factory only when the slot
        // is null, so a later call with the same variables reuses it.
        return isSqlMode
            ? factoryByRegex ??= new NameReplacerInFormulaByRegexFactory ()
            : factoryByTree ??= new NameReplacerInFormulaByTreeFactory();
    }
}
