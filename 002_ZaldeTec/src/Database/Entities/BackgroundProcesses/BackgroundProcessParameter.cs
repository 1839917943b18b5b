/*
 * Base for each kind of process parameter, holding an id and an optional name.
 */
namespace ZaldeTec.Database.Entities.BackgroundProcesses;

public class BackgroundProcessParameter
{
	public int Id { get; set; }
	public string? Name { get; set; }
}
