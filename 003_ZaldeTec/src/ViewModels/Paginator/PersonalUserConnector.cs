/*
 * Immutable pair of an integer Id and a Name, listed on User.
 */
namespace ZaldeTec.ViewModels.Paginator;

public record PersonalUserConnector(int Id, string Name);
