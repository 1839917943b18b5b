/*
 * Immutable value record holding a formula's Id, Title, FormulaText and IsSqlMode flag.
 */
namespace ZaldeTec.Core.DTOs.Formulas;

public readonly record struct FormulaDTO(
    int    Id,
    string Title,
    string FormulaText,
    bool   IsSqlMode
);
