/*
 * Converts a version-and-commit tuple into the external response record.
 */
namespace ZaldeTec.ViewModels.Auxiliary.External.GetVersion;

internal static class ExternalVersionResponseMapper
{
    /// <summary>
    /// Any two-string tuple can call this; its elements map by position.
    /// </summary>
    internal static ExternalVersionResponse ToExternalVersionResponse(this (string Version, string HashCommit) version)
    {
        return new ExternalVersionResponse(
            version.Version,
            version.HashCommit
        );
    }
}
