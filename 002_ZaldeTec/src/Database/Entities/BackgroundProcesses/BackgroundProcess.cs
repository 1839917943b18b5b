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

	/// <summary>
	/// Identifies the request that started the process, so a repeated request finds it again.
	/// </summary>
	public string? Identifier { get; set; }

	/// <summary>
	/// Culture of the requesting user, used for texts and formats in the produced files.
	/// </summary>
	public string? Culture { get; set; }

	public string? RequestUrl { get; set; }

	public DateTime DateCreated { get; set; }

	/// <summary>
	/// Null until the request has been completed.
	/// </summary>
	public DateTime? DateRequestCompleted { get; set; }
}
