/*
 * Builds LDAP distinguished names from a subdomain, a domain and a zone. ToDcString turns the
 * non-empty parts into DC= components, and FormatForLdap puts a user CN and the CN=Users container
 * in front of them.
 */
using System.Linq;

namespace ZALDETEC.ExternalUserImport.Dto;

public sealed record DomainDnStruct(string Subdomain, string Domain, string Zone)
{
    public string ToDcString()
    {
        // When all three parts are null or empty, the result is an empty string rather than any DC
        // components.
        if (IsEmpty())
        {
            return string.Empty;
        }

        var components = new List<string>();
        var subdomainParts = Array.Empty<string>();

        if (!string.IsNullOrWhiteSpace(Subdomain))
        {
            // Each dotted subdomain label becomes its own component, so "eu.sales" gives
            // DC=eu,DC=sales.
            subdomainParts = Subdomain.Split('.', StringSplitOptions.RemoveEmptyEntries);
            components.AddRange(subdomainParts);
        }

        if (!string.IsNullOrEmpty(Domain))
        {
            // For example, Subdomain "a.corp", Domain "CORP" and Zone "local" give
            // DC=a,DC=corp,DC=local, because the match ignores case.
            string? lastSub = subdomainParts.Length > 0 ? subdomainParts[^1] : null;
            // Avoid duplication if the last sub-part matches the Domain
            if (lastSub == null || !string.Equals(lastSub, Domain, StringComparison.OrdinalIgnoreCase))
            {
                components.Add(Domain);
            }
        }

        if (!string.IsNullOrEmpty(Zone))
        {
            components.Add(Zone);
        }

        // Components keep the order subdomain labels, then domain, then zone, and are joined with
        // commas.
        return string.Join(",", components.Select(x => $"DC={x}"));
    }

    public string FormatForLdap(string userName)
    {
        const string containerSegment = "CN=Users";
        // For example, userName "svc" with parts "", "corp" and "local" gives
        // CN=svc,CN=Users,DC=corp,DC=local.
        return $"CN={userName},{containerSegment},{ToDcString()}";
    }

    private bool IsEmpty() => 
        string.IsNullOrEmpty(Subdomain) && 
        string.IsNullOrEmpty(Domain) && 
        string.IsNullOrEmpty(Zone);
}
