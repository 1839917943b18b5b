/*
 * Identifies a user's connector by id and name; JSON serialization leaves out its type.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Users;

public sealed record PersonalUserConnector(int Id, string Name, [property: JsonIgnore] UserConnectorType Type);
