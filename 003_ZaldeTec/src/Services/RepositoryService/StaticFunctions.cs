namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// Helpers shared by the repository services.
/// </summary>
public static class StaticFunctions
{
    /// <summary>
    /// A dashboard name not among the given names: "Dashboard 1", "Dashboard 2", ... the first one
    /// free (compared without case).
    /// </summary>
    public static string GenerateDashboardName(IEnumerable<string> namesDashboards)
    {
        var usedNames = new HashSet<string>(namesDashboards.Where(name => name is not null), StringComparer.OrdinalIgnoreCase);

        var number = 1;
        while (usedNames.Contains($"Dashboard {number}"))
        {
            number++;
        }

        return $"Dashboard {number}";
    }
}
