/*
 * History steps: Undo is 0 and Redo is 1.
 */
namespace ZaldeTec.Core.Enums;

public enum UserAction
{
    Undo,
    Redo
}
