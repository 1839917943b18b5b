/*
 * Bit flags for name kinds, so kinds can combine, e.g. DataSet|Field = 6.
 */
namespace ZaldeTec.Formulas.Helpers.NameReplacers {
using System;

[Flags]
public enum TypeNameInFormula {
    Formula = 1 << 0,
    DataSet = 1 << 1,
    Field = 1 << 2,
    Variable = 1 << 3
}
}
