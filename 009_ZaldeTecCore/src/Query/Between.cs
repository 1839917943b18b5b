namespace ZaldeTec.Core.Query;

/// <summary>
/// An inclusive range from From to To, used by the date and order filters.
/// </summary>
public sealed record Between<T>(T From, T To);
