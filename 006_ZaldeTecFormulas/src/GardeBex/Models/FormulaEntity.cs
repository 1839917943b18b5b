/*
 * An immutable value pairing a source name with a field name, with its display form built once at
 * construction.
 */
using System.Runtime.CompilerServices;

namespace ZaldeTec.Formulas.GardeBex.Models;

public readonly record struct FormulaEntity
{
    public string Source { get; }

    public string Field { get; }

    public FormulaEntity((string Source, string Filed) data) : this(data.Source, data.Filed)
    {
    }

    public FormulaEntity(string source, string field)
    {
        Source = source;
        Field = field;
        // For source Sales and field Amount this gives 'Sales'[Amount].
        FullName = $"'{source}'[{field}]";
    }

    public string FullName { get; }

    public override string ToString()
    {
        return FullName;
    }

    public static FormulaEntity Create((string Source, string Filed) data)
    {
        return new FormulaEntity(data);
    }
}
