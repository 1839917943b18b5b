/*
 * Positional value record holding a variable's Id, title and formula text.
 */
namespace ZaldeTec.Core.DTOs.Variables;

public readonly record struct VariableDTO(int Id, string Title, string FormulaText);
