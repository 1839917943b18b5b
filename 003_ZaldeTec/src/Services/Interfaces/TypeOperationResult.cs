/*
 * Two-value marker telling whether an operation created something new or updated an existing one.
 */
namespace ZaldeTec.Services.Interfaces;

public enum TypeOperationResult
{
    New,
    Update
}
