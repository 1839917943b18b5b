using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Configurations.DataConfigs;

internal sealed class DashboardItemFieldConfiguration : IEntityTypeConfiguration<DashboardItemField>
{
    public void Configure(EntityTypeBuilder<DashboardItemField> builder)
    {
        // Two fields of one item and type cannot share an order (AddOrderIndex).
        builder.HasIndex(e => new { e.DashboardItemId, e.Order, e.Type })
            .IsUnique();
    }
}
