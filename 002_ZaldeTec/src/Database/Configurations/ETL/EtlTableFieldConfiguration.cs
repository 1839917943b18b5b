using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Configurations.ETL;

internal sealed class EtlTableFieldConfiguration : IEntityTypeConfiguration<EtlTableField>
{
    /// <summary>
    /// The whole field hierarchy shares one table, so columns that exist only in a subclass must be
    /// nullable.
    /// </summary>
    public void Configure(EntityTypeBuilder<EtlTableField> builder)
    {
        // Предварительно был изменен вариант обработки наследования с TPT на TPH, в следствии того, что не работало корректно
        // удаление правил и этапов. Возникала коллизия обработки каскадных удалений т.к. с каждой стороны связи создавалась таблица.
        // TPT - Каждый класс имеет свою таблицу, TPH - Одна таблица на иерархию классов
        builder.UseTphMappingStrategy();
    }
}
