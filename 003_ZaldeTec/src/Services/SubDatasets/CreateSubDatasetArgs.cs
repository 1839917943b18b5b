/*
 * Init-only inputs for creating a sub-dataset under the parent ParentId.
 */
namespace ZaldeTec.Services.SubDatasets
{
	public sealed class CreateSubDatasetArgs
	{
		public int ParentId { get; init; }

		public string? Name { get; init; }

		public string? Description { get; init; }

		public string? OwnerId { get; init; }
	}
}
