/*
 * Counts the users who belong only to the given OpenID connector, by querying
 * UserConnectorReferences through the EF Core context.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.Automapper.Resolvers;

public sealed class OpenIdUserConnectorCountResolver : IValueResolver<OpenIdUserConnectorDTO, OpenIdUserConnectorViewModel, Int32>
{
    private ZaldeTecDatabaseContext _databaseContext;

    public OpenIdUserConnectorCountResolver(ZaldeTecDatabaseContext databaseContext)
    {
        _databaseContext = databaseContext;
    }

    public int Resolve(OpenIdUserConnectorDTO source, OpenIdUserConnectorViewModel destination, int destMember, ResolutionContext context)
    {
        // This gives the distinct user ids linked to this connector. It is still an unexecuted
        // query, so nothing reaches the database yet.
        var users = _databaseContext.UserConnectorReferences.Where(x => x.Connector.Id == source.Connector.Id && x.Connector.Type == UserConnectorType.OPENID).Select(x => x.UserId).Distinct();
                        
        var usersInOtherConnectors = _databaseContext.UserConnectorReferences.Where(x => x.Connector.Id != source.Connector.Id && users.Contains(x.UserId) && x.Connector.Type == UserConnectorType.OPENID).Select(x => x.UserId);
        
        // Except drops users who are also linked to another OpenID connector, and Count runs the
        // combined query. For example, users 1, 2 and 3 here, with user 2 also on another OpenID
        // connector, gives 2.
        return users.Except(usersInOtherConnectors).Count();
    }
}
