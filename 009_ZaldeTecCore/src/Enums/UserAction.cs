/*
 * Undo (1) or redo (2) a user action, with None at 0 as the default.
 */
namespace ZaldeTec.Core.Enums;

public enum UserAction
{
    None = 0,

    Undo = 1,

    Redo = 2
}
