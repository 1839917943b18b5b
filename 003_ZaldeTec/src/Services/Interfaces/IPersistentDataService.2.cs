/*
 * Exposes get-only admin page data, modifiers for each AdminPageType, graph type schema options,
 * and Ldap and OpenId entry attributes. It adds a summary lookup by full name and graph schemas
 * filtered by a license flag, and the service is IDisposable.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.SerializationTypes.UserConnector;

namespace ZaldeTec.Services.Interfaces;

public interface IPersistentDataService : IDisposable
{
   AdminPages AdminPages { get; }

   Dictionary<AdminPageType, IEnumerable<AllowOperationType>> AdminPageModifiers { get; }

   GraphTypeSchemaOptions GraphTypeSchemaOptions { get; }

   EntryAttributes LdapEntryAttributes { get; }

   EntryAttributes OpenIdEntryAttributes { get; }

   string GetSummary(string fullName);

   IEnumerable<GraphTypeSchema> GetAllowedGraphTypeSchemas(bool isSpecialGraphsEnabledByLicense);
}
