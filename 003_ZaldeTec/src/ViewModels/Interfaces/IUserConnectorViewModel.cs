/*
 * Requires a settable string Type on user connector view models.
 */
namespace ZaldeTec.ViewModels.Interfaces;

public interface IUserConnectorViewModel
{
    string Type { get; set; }
}
