/*
 * Wraps a sequence of AdminPage entities under one Pages property.
 */
using ZaldeTec.Database.Entities.Admin;
namespace ZaldeTec.SerializationTypes.Admin;

public sealed class AdminPages
{
    public IEnumerable<AdminPage> Pages { get; set; }
}
