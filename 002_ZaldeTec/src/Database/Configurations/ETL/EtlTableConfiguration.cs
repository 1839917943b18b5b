using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Configurations.ETL;

internal sealed class EtlTableConfiguration : IEntityTypeConfiguration<EtlTable>
{
    /// <summary>
    /// A discriminator column tells subtypes apart, and columns of one subtype stay null for the
    /// others.
    /// </summary>
    public void Configure(EntityTypeBuilder<EtlTable> builder)
    {
        // Предварительно был изменен вариант обработки наследования с TPT на TPH, в следствии того, что не работало корректно
        // удаление правил и этапов. Возникала коллизия обработки каскадных удалений т.к. с каждой стороны связи создавалась таблица.
        // TPT - Каждый класс имеет свою таблицу, TPH - Одна таблица на иерархию классов
        builder.UseTphMappingStrategy();
    }
}
