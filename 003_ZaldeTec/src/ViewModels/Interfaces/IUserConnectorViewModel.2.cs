/*
 * User connector view models expose a settable string Type.
 */
namespace ZaldeTec.ViewModels.Interfaces;

public interface IUserConnectorViewModel
{
    string Type { get; set; }
}
