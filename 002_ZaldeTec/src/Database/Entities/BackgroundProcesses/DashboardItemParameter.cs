namespace ZaldeTec.Database.Entities.BackgroundProcesses;

/// <summary>
/// The dashboard item a background process works on: the base Id and Name.
/// </summary>
public class DashboardItemParameter : BackgroundProcessParameter
{
}
