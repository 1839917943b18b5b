/*
 * Builds its message from a map of field names to paths, listing each distinct path once with the
 * names that share it.
 */
using System.Text;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Field;

public class AddFieldException : BusinessException
{
    public string? FileNameFields { get; }

    public AddFieldException(IReadOnlyDictionary<string, string> addFields) : base("Add new field error: " +
        BuildMessage(addFields))
    {
        // BuildMessage runs again here because a base-call result cannot be kept; FileNameFields
        // holds the listing without the prefix.
        FileNameFields = BuildMessage(addFields);
    }

    public AddFieldException(IReadOnlyDictionary<string, string> addFields, Exception inner) : base(
        "Add new field error: " + BuildMessage(addFields), inner)
    {
        FileNameFields = BuildMessage(addFields);
    }

    /// <summary>
    /// Example: {a: p1, b: p1, c: p2} yields the lines "p1: a, b" and "p2: c", each
    /// newline-terminated; a null or empty map gives an empty string.
    /// </summary>
    private static string BuildMessage(IReadOnlyDictionary<string, string> addFields)
    {
        if (addFields == null || addFields.Count == 0)
        {
            return string.Empty;
        }

        var groups = addFields.GroupBy(g => g.Value);
        StringBuilder builder = new();
        foreach (var @group in groups)
        {
            var path = @group.Key + ":";
            var fileName = string.Join(", ", @group.Select(x => x.Key));
            builder.AppendLine($"{path} {fileName}");
        }

        return builder.ToString();
    }
}
