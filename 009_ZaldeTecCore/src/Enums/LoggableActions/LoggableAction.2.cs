namespace ZaldeTec.Core.Enums.LoggableActions;

//It is used for writing user actions to the log. (&8)
public enum LoggableAction
{
    /// <summary>
    /// Implicit values run from Entry = 0 to Duplicate = 7.
    /// </summary>
    Entry,
    Exit,
    Create,
    Update,
    Delete,
    ExportData,
    Publish,
    Duplicate
}
