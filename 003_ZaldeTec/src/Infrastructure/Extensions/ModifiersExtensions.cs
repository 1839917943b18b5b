/*
 * Turns a Modifiers<T> flag set into the list of operation types it allows, so callers can
 * enumerate permitted operations instead of testing each flag. The one extension method reads nine
 * boolean properties and maps each true flag to its matching AllowOperationType value.
 */
using System.Collections.Generic;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions;

public static class ModifiersExtensions
{
    /// <summary>
    /// Results come out in the order of the checks below, whatever the enum values are. With no
    /// flag set, the result is an empty list rather than null. For example, Read and Delete set
    /// gives [Read, Delete].
    /// </summary>
    public static IEnumerable<AllowOperationType> GetEnabledOperations<T>(this Modifiers<T> modifier)
    {
        var operations = new List<AllowOperationType>(9); // Максимальное количество операций

        if (modifier.Read) operations.Add(AllowOperationType.Read);
        if (modifier.Create) operations.Add(AllowOperationType.Create);
        if (modifier.Update) operations.Add(AllowOperationType.Update);
        if (modifier.Delete) operations.Add(AllowOperationType.Delete);
        if (modifier.Export) operations.Add(AllowOperationType.Export);
        if (modifier.Duplicate) operations.Add(AllowOperationType.Duplicate);
        if (modifier.Publish) operations.Add(AllowOperationType.Publish);
        if (modifier.ChangeOwner) operations.Add(AllowOperationType.ChangeOwner);
        if (modifier.ExportData) operations.Add(AllowOperationType.ExportData);

        return operations;
    }
}
