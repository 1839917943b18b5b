/*
 * Returns an ISchemaAdapter chosen from a whole DataSource entity rather than from its type alone.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.ETL.SchemaBrowser.SchemaAdapters;

namespace ZaldeTec.ETL.SchemaBrowser.Factories;

public interface ISchemaAdapterFactory
{
    ISchemaAdapter CreateSchemaAdapter(DataSource dataSource);
}
