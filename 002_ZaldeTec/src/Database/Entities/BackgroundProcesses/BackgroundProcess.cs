using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
namespace ZaldeTec.Database.Entities.BackgroundProcesses;

/// <summary>
/// A background job record with its owner, timing, parameters, subscribers and produced files.
/// </summary>
public class BackgroundProcess : IEntity<int>
{
	[Key]
	public int Id { get; set; }
	
	[Required]
	public string JobId { get; set; }
	
	[Required]
	public string OwnerId { get; set; }
	
	[Required]
	public BackgroundProcessType Type { get; set; }
	
	[Required]
	public DateTime DateTimeStart { get; set; }
	
	/// <summary>
	/// Null means no end time has been recorded.
	/// </summary>
	public DateTime? DateTimeEnd { get; set; }
	
	/// <summary>
	/// The whole parameters object is stored as one jsonb value.
	/// </summary>
	[Required]
	[Column(TypeName = "jsonb")]
	public BackgroundProcessParameters Parameters { get; set; }
	
	/// <summary>
	/// There is no initializer, so these collections are null unless included by the query or
	/// assigned.
	/// </summary>
	public List<BackgroundProcessSubscription> Subscriptions { get; set; } = null!;
	
	public List<BackgroundProcessArtefact> Artefacts { get; set; } = null!;
}
