/*
 * Classifies an identifier; backed by ushort, with Undefined as the zero default.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers;

public enum IdentifierType : ushort
{
    Undefined,
    Dataset,
    Datasource
}
