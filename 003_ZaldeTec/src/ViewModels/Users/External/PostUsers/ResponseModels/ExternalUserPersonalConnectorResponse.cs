/*
 * One connector of a user, given as an integer Id and a Name.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.ResponseModels;

public sealed record ExternalUserPersonalConnectorResponse(int Id, string Name);
