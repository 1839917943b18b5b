/*
 * Counts the users that the given LDAP connector alone holds, so users shared with another LDAP
 * connector are left out. The connector id comes from source.Connector.Id.
 */
using AutoMapper;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.UserConnectors;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class LdapUserConnectorCountResolver(ZaldeTecDatabaseContext databaseContext)
    : IValueResolver<LdapUserConnector, LdapUserConnectorViewModel, int>
{
    public int Resolve(LdapUserConnector source, LdapUserConnectorViewModel destination, int destMember,
        ResolutionContext context)
    {
        // This is the distinct set of user ids whose references point to this connector, where
        // that connector's type is LDAP.
        var users = databaseContext.UserConnectorReferences.Where(x => x.Connector.Id == source.Connector.Id &&
                                                                           x.Connector.Type ==
                                                                           UserConnectorType.Ldap)
            .Select(x => x.UserId).Distinct();

        
        // This finds users from the set above who also appear under any other LDAP connector id.
        var usersFromAnotherSourceWithSameNames = databaseContext.UserConnectorReferences
            .Where(x => x.Connector.Id != source.Connector.Id && users.Contains(x.UserId) &&
                        x.Connector.Type == UserConnectorType.Ldap)
            .Select(x => x.UserId);

        // For example, if users 4 and 5 are linked here and user 5 is also under another LDAP
        // connector, the result is 1.
        return users.Except(usersFromAnotherSourceWithSameNames)
            .Count();
    }
}
