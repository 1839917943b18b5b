/*
 * Immutable value record giving an application's integer Id, Guid ExternalId and DirectoryId.
 */
using System;

namespace ZaldeTec.Core.DTOs.Application;

public readonly record struct ApplicationDTO(
    int  Id,
    Guid ExternalId,
    int  DirectoryId
);
