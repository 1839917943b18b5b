/*
 * Records one named artefact produced for a background process. BackgroundProcessId is the
 * required foreign key, and BackgroundProcess is its navigation.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
namespace ZaldeTec.Database.Entities.BackgroundProcesses;

public class BackgroundProcessArtefact : IEntity<int>
{
	[Key]
	public int Id { get; set; }
	
	[Required]
	public int BackgroundProcessId { get; set; }
	public BackgroundProcess BackgroundProcess { get; set; } = null!;
	
	[Required]
	public string Name { get; set; }
}
