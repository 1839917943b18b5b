using System.Runtime.CompilerServices;

namespace ZaldeTec.Core.Infrastructure.Extensions;

public static class NotNullExtensions
{
    /// <summary>
    /// Returns the value itself, or throws ArgumentNullException naming the expression when it is
    /// null (for values that must be present, e.g. a setting's options or its Min).
    /// </summary>
    public static T NotNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? expression = null)
        where T : class
        => value ?? throw new ArgumentNullException(expression);
}
