/*
 * Names the four CRUD operations, numbered 0 to 3 in Create, Read, Update, Delete order.
 */
namespace ZaldeTec.Core.Enums;
public enum TypeResponseOperation
{
    Create,
    Read,
    Update,
    Delete
}
