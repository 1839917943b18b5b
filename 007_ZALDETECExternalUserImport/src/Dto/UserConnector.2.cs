/*
 * Immutable record describing one connector: its id, name, description, enabled flag and
 * UserConnectorType.
 */
using ZALDETEC.ExternalUserImport.Enums;

namespace ZALDETEC.ExternalUserImport.Dto;

public sealed record UserConnector(int Id, string Name, string Description,bool IsEnabled, UserConnectorType Type);
