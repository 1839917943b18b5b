/*
 * Lists the modes a transformation can run in. The checked and unchecked members need the @ prefix
 * because those words are C# keywords.
 */
namespace ZaldeTec.Database.Models.Enums
{
   public enum TransformationMode
    {
        delete,
        save,
        left,
        right,
        between,
        before_delimiter,
        after_delimiter,
        @checked,
        @unchecked,
        lag,
        lead,
    }
}
