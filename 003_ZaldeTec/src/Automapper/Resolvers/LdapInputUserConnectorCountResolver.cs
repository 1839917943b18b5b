/*
 * Counts the users linked to one LDAP connector and to no other LDAP connector, using connector
 * references from the database context. Both queries stay deferred, so the database is only
 * queried when Count runs.
 */
using AutoMapper;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.UserConnectors;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class LdapInputUserConnectorCountResolver(ZaldeTecDatabaseContext databaseContext)
    : IValueResolver<InputUserConnectorViewModel, LdapUserConnectorViewModel, int>
{
    public int Resolve(InputUserConnectorViewModel source, LdapUserConnectorViewModel destination, int destMember,
        ResolutionContext context)
    {
        // These are the distinct user ids referenced by this connector id, limited to connectors
        // of LDAP type.
        var users = databaseContext.UserConnectorReferences.Where(x => x.Connector.Id == source.Id &&
                                                                           x.Connector.Type ==
                                                                           UserConnectorType.Ldap)
            .Select(x => x.UserId).Distinct();

        
        // These are users from the first set who are also referenced by a different LDAP
        // connector.
        var usersFromAnotherSourceWithSameNames = databaseContext.UserConnectorReferences
            .Where(x => x.Connector.Id != source.Id && users.Contains(x.UserId) &&
                        x.Connector.Type == UserConnectorType.Ldap)
            .Select(x => x.UserId);

        // For example, if users 1, 2 and 3 are on this connector and user 2 is also on another
        // LDAP connector, the result is 2.
        return users.Except(usersFromAnotherSourceWithSameNames)
            .Count();
    }
}
