/*
 * Declares an empty request class with no members or behaviour.
 */
namespace ZaldeTec.ViewModels.BackgroundProcesses;

public class BackgroundProcessRequest
{
    
}
