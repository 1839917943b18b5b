namespace ZaldeTec.Services.SubDatasets
{
    /// <summary>
    /// Describes parameters necessary to create a new sub-dataset.
    /// </summary>
    public sealed class CreateSubDatasetArgs
    {
        /// <summary>
        /// Id of the dataset the new sub-dataset is derived from.
        /// </summary>
        public int ParentId { get; init; }

        public string? Name { get; init; }

        public string? Description { get; init; }

        public string OwnerId { get; init; }
    }
}
