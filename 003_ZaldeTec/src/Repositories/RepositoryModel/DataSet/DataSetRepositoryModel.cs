/*
 * Data set as a resource with an int Id and an optional OwnerId, plus a name, the id of its data
 * source and an IsDirect flag.
 */
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel.DataSet;

public sealed class DataSetRepositoryModel : IResource<int>
{
	//------------------------------------------------------
	// I Resource members

	/// <inheritdoc/>
	public int Id { get; set; }
	/// <inheritdoc/>
	public string? OwnerId { get; set; }

	//------------------------------------------------------
	// Dateset's properties

	public string? Name { get; set; }
	public int DataSourceId { get; set; }
	public bool IsDirect { get; set; }
}
