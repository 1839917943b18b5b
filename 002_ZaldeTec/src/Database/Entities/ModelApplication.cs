/*
 * Subtype of Application with no added members, which can be used as a distinct entity type.
 */
namespace ZaldeTec.Database.Entities;

public sealed class ModelApplication : Application;
