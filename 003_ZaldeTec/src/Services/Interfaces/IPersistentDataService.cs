/*
 * Exposes get-only settings for admin pages, graph type schemas and LDAP and OpenID entry
 * attributes, and implementers must be disposable.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.UserConnector;
using ZaldeTec.SerializationTypes.Admin;

namespace ZaldeTec.Services.Interfaces;

public interface IPersistentDataService : IDisposable
{
    AdminPages AdminPages { get; }

    Dictionary<AdminPageType, IEnumerable<AllowOperationType>> AdminPageModifiers { get; }

    string GetSummary(string fullName);

    GraphTypeSchemaOptions GraphTypeSchemaOptions { get; }

    IEnumerable<GraphTypeSchema> GetAllowedGraphTypeSchemas(bool isSpecialGraphsEnabledByLicense);

    EntryAttributes LdapEntryAttributes { get; }

    /// <summary>
    /// Nullable, unlike LdapEntryAttributes, so callers must handle an absent OpenID attribute set.
    /// </summary>
    EntryAttributes? OpenIdEntryAttributes { get; }
}
