/*
 * Resolves and deletes user connectors by first reading the shared UserConnectors row and then
 * handing the work to the LDAP or OpenID connector service chosen by its Type. Lookup results are
 * mapped through AutoMapper into the matching view model. Deletions return a plain "Success" or
 * "Failed" string and write security audit records along the way. A separate query reports whether
 * any user is linked to more than one connector.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Interfaces;
using ZaldeTec.ViewModels.UserConnectors;

#nullable disable
namespace ZaldeTec.Services;

public sealed class UserConnectorService
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IMapper _mapper;
    private readonly IUserConnectorService<LdapUserConnector> _ldapConnectorService;
    private readonly IUserConnectorService<OpenIdUserConnectorDTO> _openIdConnectorService;
    private readonly IAuditService _auditService;


    public UserConnectorService
    (
        ZaldeTecDatabaseContext dbContext,
        IMapper mapper,
        IUserConnectorService<LdapUserConnector> ldapConnectorService,
        IUserConnectorService<OpenIdUserConnectorDTO> openIdConnectorService,
        IAuditService auditService
    )
    {
        _dbContext = dbContext;
        _mapper = mapper;
        _ldapConnectorService = ldapConnectorService;
        _openIdConnectorService = openIdConnectorService;
        _auditService = auditService;
    }


    public async Task<IOperationResult<IUserConnectorViewModel>> GetConnectorViewModelByIdAsync(int id, CancellationToken cancellationToken)
    {
        // The base row only decides which typed service to call; that service then loads the full
        // connector by the same id.
        var connector = await _dbContext.UserConnectors.FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
        if (connector == null)
            return OperationResult.NotFound<IUserConnectorViewModel>();

        switch (connector.Type)
        {
            case UserConnectorType.Ldap:
                var ldapConnectorResult = await _ldapConnectorService.GetConnectorByIdAsync(id, cancellationToken);
                // A null result object from the typed service becomes NotFound; otherwise its
                // Result is mapped to the LDAP view model and returned through the interface type.
                return ldapConnectorResult is null
                    ? OperationResult.NotFound<IUserConnectorViewModel>()
                    : OperationResult.Success(_mapper.Map<LdapUserConnectorViewModel>(ldapConnectorResult.Result));

            case UserConnectorType.OpenID:
                var openIdConnectorResult = await _openIdConnectorService.GetConnectorByIdAsync(id, cancellationToken);
                return openIdConnectorResult is null
                    ? OperationResult.NotFound<IUserConnectorViewModel>()
                    : OperationResult.Success(_mapper.Map<OpenIdUserConnectorViewModel>(openIdConnectorResult.Result));

            // Any stored connector type other than LDAP or OpenID is reported as NotFound rather
            // than raised as an error.
            default:
                return OperationResult.NotFound<IUserConnectorViewModel>();
        }
    }

    public async Task<string> DeleteConnectorAsync(int id, CancellationToken cToken = new CancellationToken())
    {
        var userConnector = await _dbContext.UserConnectors.FirstOrDefaultAsync(f => f.Id == id, cToken);
        var action = SecurityLoggableAction.UserConnectorDeleted;
        var strId = id.ToString();
        // The audit parameter is built before the null check, so a missing connector is logged
        // with an empty Name value.
        var parameter = ChangedParameterRecordHelper
            .GetOneChangeParameter(nameof(UserConnector.Name), userConnector?.Name ?? string.Empty);

        if (userConnector == null)
        {
            // The object name argument is null here because no connector row exists to take a name
            // from.
            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Warning, nameof(UserConnector), null,
                strId, parameter, "Failed", "UserConnector is not found");
            return "Failed";
        }

        var name = userConnector.Name;

        if (userConnector.Type is UserConnectorType.Ldap)
        {
            var deleteResult = await _ldapConnectorService.DeleteConnectorAsync(id, cToken);

            // Only NotFound from the LDAP service counts as failure; any other status falls
            // through to the success audit record and "Success".
            if (deleteResult.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Warning,
                    nameof(UserConnector), name, strId, parameter, "Failed",
                    "UserConnector is not found");
                return "Failed";
            }

            await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Warning, nameof(UserConnector),
                name, strId, parameter, "Success", "LDAP users connector was deleted");
            return "Success";
        }

        if (userConnector.Type is UserConnectorType.OpenID)
        {
            var deleteResult = await _openIdConnectorService.DeleteConnectorAsync(id, cToken);

            // As in the LDAP branch, only NotFound is treated as failure.
            if (deleteResult.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Warning,
                    nameof(UserConnector), name, strId, parameter, "Failed",
                    "UserConnector is not found");
                return "Failed";
            }

            return "Success";
        }

        // Reached only when the stored type is neither LDAP nor OpenID; nothing is deleted and the
        // attempt is audited as a failure.
        await _auditService.AddSecurityAuditRecordAsync(action, ImportanceLevel.Warning, nameof(UserConnector), name,
            strId, parameter, "Failed", "UserConnector is not found");

        return "Failed";
    }

    public async Task<bool> HasUsersWithMultipleConnectorsAsync(CancellationToken cancellationToken = default)
    {
        // Groups connector references by user and stops at the first group with more than one
        // entry. For example, a user with one LDAP and one OpenID reference makes the result true,
        // while every user having at most one reference gives false.
        return await _dbContext.UserConnectorReferences
            .GroupBy(r => r.UserId)
            .AnyAsync(r => r.Count() > 1, cancellationToken);
    }
}
