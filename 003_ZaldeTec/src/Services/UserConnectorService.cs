/*
 * Loads user connectors of two kinds, LDAP and OpenID, and deletes them. Each operation first
 * reads the connector's base row from the database context to learn its Type. It then hands the
 * call to the type-specific connector service for that type. Loaded results are mapped with
 * AutoMapper into a view model that is returned through the shared IUserConnectorViewModel
 * interface. Deletion writes security audit records through the audit service and reports a plain
 * "Success" or "Failed" string. A separate query checks whether any user is linked to more than
 * one connector.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Audit.Services.Interfaces;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Interfaces;
using ZaldeTec.ViewModels.UserConnectors;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Services;

public sealed class UserConnectorService
{
    /// <summary>
    /// The context is only queried here for the base connector row and for connector references;
    /// loading and deleting the full connector is left to the two typed services.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IMapper _mapper;
    private readonly IUserConnectorService<LdapUserConnector> _ldapConnectorService;
    private readonly IUserConnectorService<OpenIdUserConnectorDTO> _openIdConnectorService;
    private readonly IAuditService _auditService;

    public UserConnectorService(ZaldeTecDatabaseContext dbContext, 
        IMapper mapper, 
        IUserConnectorService<LdapUserConnector> ldapConnectorService, 
        IUserConnectorService<OpenIdUserConnectorDTO> openIdConnectorService,
        IAuditService auditService)
    {
        _dbContext = dbContext;
        _mapper = mapper;
        _ldapConnectorService = ldapConnectorService;
        _openIdConnectorService = openIdConnectorService;
        _auditService = auditService;
    }

    public async Task<IOperationResult<IUserConnectorViewModel>> GetConnectorViewModelByIdAsync(int id, CancellationToken cancellationToken)
    {
        // The base row serves only to pick a branch by Type; the connector actually returned comes
        // from the typed service.
        var connector = await _dbContext.UserConnectors
            .FirstOrDefaultAsync(f => f.Id == id, cancellationToken);
        if (connector == null)
            return OperationResult.NotFound<IUserConnectorViewModel>();

        if (connector.Type == UserConnectorType.Ldap)
        {
            // A null result from the typed service gives NotFound; otherwise its Result is mapped
            // to the LDAP view model, which is returned as IUserConnectorViewModel.
            var result = await _ldapConnectorService.GetConnectorByIdAsync(id, cancellationToken);
            if (result == null)
                return OperationResult.NotFound<IUserConnectorViewModel>();
            else
                return OperationResult.Success(_mapper.Map<LdapUserConnectorViewModel>(result.Result));
        }

        if (connector.Type == UserConnectorType.OpenId)
        {
            var result = await _openIdConnectorService.GetConnectorByIdAsync(id, cancellationToken);
            if (result == null)
                return OperationResult.NotFound<IUserConnectorViewModel>();
            else
                return OperationResult.Success(_mapper.Map<OpenIdUserConnectorViewModel>(result.Result));
        }

        // A Type other than Ldap or OpenId gives the same NotFound as a missing row.
        return OperationResult.NotFound<IUserConnectorViewModel>();
    }

    /// <summary>
    /// Returns the text "Failed" or "Success" rather than an operation result; callers must compare
    /// strings.
    /// </summary>
    public async Task<string> DeleteConnectorAsync(int id, CancellationToken cToken = default)
    {
        var connector = await _dbContext.UserConnectors.FirstOrDefaultAsync(f => f.Id == id, cToken);
        // The audit action, the object address (the id as text) and a single changed parameter
        // named Name are computed once and reused by every audit call below.
        var auditAction = SecurityLoggableAction.LdapConnectionDeleted;
        string identifiedBy = id.ToString();
        // When no row exists, Name is recorded with an empty value, because connector is null at
        // this point.
        List<ChangedParameterRecord> parameters = ChangedParameterRecordHelper.GetOneChangeParameter("Name", connector?.Name ?? "");

        if (connector is null)
        {
            // The object name is passed as null here since there is no row to take it from.
            await _auditService.AddSecurityAuditRecordAsync(
                auditAction, ImportanceLevel.Warn, "UserConnector", null, operationObjectAddress: identifiedBy, changedParametersData: parameters,
                operationResult: "Failed", message: "UserConnector is not found");
            return "Failed";
        }

        string name = connector.Name;

        if (connector.Type == UserConnectorType.Ldap)
        {
            var result = await _ldapConnectorService.DeleteConnectorAsync(id, cToken);
            // Only a NotFound status from the LDAP service counts as failure; any other status is
            // audited and returned as "Success".
            if (result.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    auditAction, ImportanceLevel.Warn, "UserConnector", name, operationObjectAddress: identifiedBy,
                    changedParametersData: parameters, operationResult: "Failed", message: "UserConnector is not found");
                return "Failed";
            }
            else
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    auditAction, ImportanceLevel.Warn, "UserConnector", name, operationObjectAddress: identifiedBy,
                    changedParametersData: parameters, operationResult: "Success", message: "LDAP users connector was deleted");
                return "Success";
            }
        }
        else if (connector.Type == UserConnectorType.OpenId)
        {
            var result = await _openIdConnectorService.DeleteConnectorAsync(id, cToken);
            // As in the LDAP branch, only NotFound is treated as failure; any other status returns
            // "Success".
            if (result.Status == StatusOperation.NotFound)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    auditAction, ImportanceLevel.Warn, "UserConnector", name, operationObjectAddress: identifiedBy,
                    changedParametersData: parameters, operationResult: "Failed", message: "UserConnector is not found");
                return "Failed";
            }
            return "Success";
        }
        else
        {
            // A row whose Type is neither Ldap nor OpenId is audited and reported as not found.
            await _auditService.AddSecurityAuditRecordAsync(
                auditAction, ImportanceLevel.Warn, "UserConnector", name, operationObjectAddress: identifiedBy,
                changedParametersData: parameters, operationResult: "Failed", message: "UserConnector is not found");
            return "Failed";
        }
    }

    public async Task<bool> HasUsersWithMultipleConnectorsAsync(CancellationToken cancellationToken = default)
    {
        // References are grouped by UserId, and the result is true as soon as one group has two or
        // more rows; an empty table gives false.
        return await _dbContext.UserConnectorReferences
            .GroupBy(r => r.UserId)
            .AnyAsync(r => r.Count() > 1, cancellationToken);
    }
}
