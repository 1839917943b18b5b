/*
 * Declares an empty request type for background processes.
 */
namespace ZaldeTec.ViewModels.BackgroundProcesses;

public class BackgroundProcessRequest
{
}
