/*
 * Adds no members of its own and fills the Application slot of BackgroundProcessParameters.
 */
namespace ZaldeTec.Database.Entities.BackgroundProcesses;

public class ApplicationParameter : BackgroundProcessParameter
{
	
}
