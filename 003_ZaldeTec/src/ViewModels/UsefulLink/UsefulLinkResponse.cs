/*
 * Holds one useful link with its Id; other fields match UsefulLinkRequest, but IsEnabled has no
 * default and starts false.
 */
namespace ZaldeTec.ViewModels.UsefulLink;

/// <summary>
/// A useful link.
/// </summary>
public sealed class UsefulLinkResponse
{
    public int Id { get; set; }

    public string Url { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public bool IsEnabled { get; set; }
}
