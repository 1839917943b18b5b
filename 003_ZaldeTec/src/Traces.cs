using System.Diagnostics;

namespace ZaldeTec;

public static class Traces
{
    /// <summary>
    /// Each read constructs a new ActivitySource named "ZaldeTec".
    /// </summary>
    public static ActivitySource ZaldeTec => new ActivitySource("ZaldeTec");
}
