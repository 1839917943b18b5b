/*
 * Says whether a restriction was inherited or user-selected; zero is Undefined.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum DatasetCreationRestrictionOrigin
{
    Undefined = default,
    InheritedFromConnection,
    SelectedByUser,
}
