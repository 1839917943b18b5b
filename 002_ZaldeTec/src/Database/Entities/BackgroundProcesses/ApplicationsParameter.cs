namespace ZaldeTec.Database.Entities.BackgroundProcesses;

/// <summary>
/// The applications a background process works on.
/// </summary>
public class ApplicationsParameter
{
    public List<ApplicationParameter> ApplicationParameters { get; set; } = [];
}
