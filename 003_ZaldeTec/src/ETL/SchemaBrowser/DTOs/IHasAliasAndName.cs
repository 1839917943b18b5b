/*
 * Marks DTOs that carry both a settable Name and a separate settable Alias.
 */
namespace ZaldeTec.ETL.SchemaBrowser.DTOs;

public interface IHasAliasAndName
{
    string Name { get; set; }

    string Alias { get; set; }
}
