namespace ZALDETEC.ExternalUserImport.Dto;


/// <summary>
///     Stores distinguished name (DN) components from domain struct for LDAP queries.
/// </summary>
/// <param name="Subdomain">The subdomain part (e.g., "test" from "test.example.com").</param>
/// <param name="Domain">The main domain part (e.g., "example" from "test.example.com").</param>
/// <param name="Zone">The top-level zone (e.g., "com" from "test.example.com").</param>
public sealed record DomainDnStruct(string Subdomain, string Domain, string Zone)
{
    /// <summary>
    /// Translate Active Directory domain to IDAPS Distinguished name structure.
    /// </summary>
    /// <returns>Distinguished name string.</returns>
    public string ToDcString()
    {
        // All three parts empty gives an empty string rather than a bare "DC=".
        if (IsEmpty())
            return string.Empty;

        List<string> dcParts = [];

        // Handle subdomain (can contain dots for multiple subdomains)
        string[] subdomainParts = Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(Subdomain))
        {
            subdomainParts = Subdomain.Split('.', StringSplitOptions.RemoveEmptyEntries);
            dcParts.AddRange(subdomainParts);
        }

        // Add domain (avoid duplication if last subdomain part equals domain)
        if (!string.IsNullOrEmpty(Domain))
        {
            // Subdomain "a.example", Domain "example" and Zone "com" give
            // "DC=a,DC=example,DC=com", with the domain not repeated. The match ignores case.
            string? lastSubdomainPart = subdomainParts.Length > 0 ? subdomainParts[subdomainParts.Length - 1] : null;
            if (lastSubdomainPart is null || !string.Equals(lastSubdomainPart, Domain, StringComparison.OrdinalIgnoreCase))
            {
                dcParts.Add(Domain);
            }
        }

        // Add zone (TLD)
        if (!string.IsNullOrEmpty(Zone))
        {
            dcParts.Add(Zone);
        }

        // For example "DC=test,DC=example,DC=com". Labels are joined as they are, without
        // escaping.
        return string.Join(",", dcParts.Select(x => "DC=" + x));
    }

    /// <summary>
    ///     Formats a complete LDAP distinguished name.
    /// </summary>
    /// <param name="userName">The username (CN value).</param>
    /// <returns></returns>
    public string FormatForLdap(string userName) =>
        "CN=" + userName + ",CN=Users," + this.ToDcString();

    /// <summary>
    /// Whitespace-only parts do not count as empty here.
    /// </summary>
    private bool IsEmpty() => string.IsNullOrEmpty(Subdomain) && string.IsNullOrEmpty(Domain) && string.IsNullOrEmpty(Zone);
}
