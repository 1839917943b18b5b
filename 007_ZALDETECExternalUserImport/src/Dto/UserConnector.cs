using ZaldeTec.Database.Models.Enums;

namespace ZALDETEC.ExternalUserImport.Dto;

/// <summary>
/// Represents a user connector with its associated properties and behavior.
/// </summary>
/// <param name="Id">The unique identifier of the user connector.</param>
/// <param name="Name">The name of the user connector.</param>
/// <param name="Description">A brief description of the user connector. Can be null or empty.</param>
/// <param name="IsEnabled">A value indicating whether the user connector is enabled. <see langword="true"/> if enabled; otherwise, <see langword="false"/>.</param>
/// <param name="Type">The type of the user connector.</param>
public sealed record UserConnector(int Id, string Name, string Description, bool IsEnabled, UserConnectorType Type);
