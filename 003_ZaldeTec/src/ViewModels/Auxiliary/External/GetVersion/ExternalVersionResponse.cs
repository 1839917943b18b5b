/*
 * Immutable record pairing a version string with its commit hash.
 */
namespace ZaldeTec.ViewModels.Auxiliary.External.GetVersion;

public sealed record ExternalVersionResponse(
    string Version,
    string HashCommit
);
