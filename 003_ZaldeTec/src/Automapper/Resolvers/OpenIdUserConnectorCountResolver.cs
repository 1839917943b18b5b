/*
 * Counts the users referenced by one OpenId connector who are referenced by no other OpenId
 * connector. It builds two deferred queries over connector references and subtracts one from the
 * other.
 */
using AutoMapper;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.ViewModels.UserConnectors;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class OpenIdUserConnectorCountResolver(ZaldeTecDatabaseContext databaseContext)
    : IValueResolver<OpenIdUserConnectorDTO, OpenIdUserConnectorViewModel, int>
{
    public int Resolve(OpenIdUserConnectorDTO source, OpenIdUserConnectorViewModel destination, int destMember,
        ResolutionContext context)
    {
        // This gives the distinct user ids whose references point to this connector id, limited to
        // connectors of OpenId type.
        var users = databaseContext.UserConnectorReferences.Where(x => x.Connector.Id == source.Connector.Id &&
                                                                           x.Connector.Type ==
                                                                           UserConnectorType.OpenId)
            .Select(x => x.UserId).Distinct();

        
        // This gives the user ids from the first set that also appear under a different OpenId
        // connector.
        var usersFromAnotherSourceWithSameNames = databaseContext.UserConnectorReferences
            .Where(x => x.Connector.Id != source.Connector.Id && users.Contains(x.UserId) &&
                        x.Connector.Type == UserConnectorType.OpenId)
            .Select(x => x.UserId);

        // For example, if users 7, 8 and 9 are linked here and users 8 and 9 also belong to
        // another OpenId connector, the result is 1.
        return users.Except(usersFromAnotherSourceWithSameNames)
            .Count();
    }
}
