/*
 * Configures tree nodes that may point to a parent node and to one dataset; when TreeId is not
 * supplied on insert, the database takes it from a sequence whose name, schema and SQL generator
 * come through the constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Update;
using ZaldeTec.Database.Attributes;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Configurations
{
    [EntityConfiguration<SubDatasetTreeNode>]
    public sealed class SubDatasetTreeNodeConfiguration : IEntityTypeConfiguration<SubDatasetTreeNode>
    {
        private string _sequenceName;
        private string _sequenceSchema;
        private IUpdateSqlGenerator _updateSqlGenerator;

        public SubDatasetTreeNodeConfiguration(string sequenceName, string sequenceSchema, IUpdateSqlGenerator updateSqlGenerator)
        {
            _sequenceName = sequenceName;
            _sequenceSchema = sequenceSchema;
            _updateSqlGenerator = updateSqlGenerator;
        }

        public void Configure(EntityTypeBuilder<SubDatasetTreeNode> builder)
        {
            builder.HasIndex(subDatasetNode => new { subDatasetNode.TreeId, subDatasetNode.ParentId, subDatasetNode.Id }).IsUnique();

            // ClientSetNull: EF Core clears ParentId on tracked children when their parent is
            // deleted, but the database takes no action, so untracked children block the delete.
            builder.HasOne(e => e.Parent)
                .WithMany()
                .HasForeignKey(e => e.ParentId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.ClientSetNull);

            builder.HasOne(e => e.Dataset)
                .WithOne()
                .HasForeignKey<SubDatasetTreeNode>(e => e.DatasetId)
                .IsRequired(false)
                .OnDelete(DeleteBehavior.ClientSetNull);

            // The generator renders the provider's next-value SQL for the sequence, so each insert
            // that leaves TreeId unset gets a new number.
            builder.Property(e => e.TreeId)
                .HasDefaultValueSql(_updateSqlGenerator.GenerateObtainNextSequenceValueOperation(_sequenceName, _sequenceSchema));
        }
    }
}
