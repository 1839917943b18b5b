namespace ZaldeTec.ApiControllers;

/// <summary>
/// Constants the controllers share in their attributes.
/// </summary>
public static class UtilConsts
{
    /// <summary>
    /// Content type of the JSON bodies the controllers consume and produce.
    /// </summary>
    public const string ApplicationJsonContentType = "application/json";
}
