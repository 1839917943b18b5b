/*
 * Directory kinds without explicit values: Shared is 0 and Personal is 1.
 */
namespace ZaldeTec.Database.Models.Enums;

public enum DirectoryType
{
    Shared,
    Personal,
}
