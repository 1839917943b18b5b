/*
 * Recognises the ticket user by its name claim and limits it to reading or exporting datasets,
 * applications and dashboards.
 */
using System.Security.Claims;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Helpers;

public static class TicketUserHelper
{
    public const string TICKET_USER_NAME = "TicketUser";

    public static bool IsTicketUser(ClaimsPrincipal user)
    {
        const string type = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        var userNameClaim = user.Claims.FirstOrDefault(x => x.Type == type);

        // Only the first name claim is compared, case-sensitively; a principal without one is not
        // a ticket user.
        return userNameClaim?.Value == TICKET_USER_NAME;
    }

    public static ResourceType[] TicketUserResources = new ResourceType[]
    {
        ResourceType.DataSet, ResourceType.Application, ResourceType.Dashboard
    };

    public static AllowOperationType?[] TicketUserAllowOperations = new AllowOperationType?[]
    {
        AllowOperationType.Read, AllowOperationType.ExportData
    };

    public static bool IsResourceAccessible(ResourceType resourceType, AllowOperationType? allowOperationType = null)
    {
        // With no operation, only the resource type counts. Example: (Dashboard, ExportData) is
        // accessible, while (Dashboard, any other operation) or a resource outside the three
        // listed is not.
        if (allowOperationType == null)
            return TicketUserResources.Contains(resourceType);

        return TicketUserResources.Contains(resourceType) && TicketUserAllowOperations.Contains(allowOperationType);
    }
}
