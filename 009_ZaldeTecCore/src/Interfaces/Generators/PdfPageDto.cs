/*
 * Immutable record pairing a URL with an optional integer height.
 */
namespace ZaldeTec.Core.Interfaces.Generators;
public sealed record PdfPageDto(string Url, int? Height);
