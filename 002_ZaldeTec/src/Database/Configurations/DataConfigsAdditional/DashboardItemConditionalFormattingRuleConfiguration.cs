using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;

namespace ZaldeTec.Database.Configurations.DataConfigsAdditional;

internal sealed class DashboardItemConditionalFormattingRuleConfiguration : IEntityTypeConfiguration<DashboardItemConditionalFormattingRule>
{
    public void Configure(EntityTypeBuilder<DashboardItemConditionalFormattingRule> builder)
    {
        // One-to-one: a field is the minimum of at most one rule and the maximum of at most one
        // rule (UpdateDashboardItemConditionalFormattingRulesRelations); deleting the field deletes the rule.
        builder.HasOne(x => x.MinField)
            .WithOne()
            .HasForeignKey<DashboardItemConditionalFormattingRule>(x => x.MinFieldId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(x => x.MaxField)
            .WithOne()
            .HasForeignKey<DashboardItemConditionalFormattingRule>(x => x.MaxFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
