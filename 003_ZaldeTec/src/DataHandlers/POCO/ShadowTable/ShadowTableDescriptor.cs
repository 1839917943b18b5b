/*
 * Value-equal record tying a database, table and column to a creation timestamp.
 */
using System;

namespace ZaldeTec.DataHandlers.POCO.ShadowTable
{
    public record ShadowTableDescriptor(string DatabaseName, string TableName, string ColumnName, DateTime CreationDateTime);
}
