/*
 * Repository record pairing a left and a right field, each with its data set id, within one
 * application.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    public sealed record ModelRelationshipRepositoryModel : IRepositoryModel<int>
    {
        /// <summary>
        /// Id stays settable, while the required ids below can only be set at creation.
        /// </summary>
        public int Id { get; set; }

        public required int ApplicationId { get; init; }

        public required int LeftFieldId { get; init; }

        public required int LeftFieldDataSetId { get; init; }

        public required int RightFieldId { get; init; }

        public required int RightFieldDataSetId { get; init; }
    }
}
