/*
 * Pairs one Active Directory data item with its operation type and the typed result of that
 * operation.
 */
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services;

public record struct ActiveDirectoryDataOperationResult<T>(IActiveDirectoryData Data, TypeOperationResult Type, IOperationResult<T> Operation);
