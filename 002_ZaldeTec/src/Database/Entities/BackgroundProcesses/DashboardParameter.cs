namespace ZaldeTec.Database.Entities.BackgroundProcesses;

/// <summary>
/// The dashboard a background process works on: the base Id and Name.
/// </summary>
public class DashboardParameter : BackgroundProcessParameter
{
}
