namespace ZaldeTec.ViewModels.Directory.External.GetDirectories;

internal static class ExternalDirectoryListItemResponseMapper
{
    /// <summary>
    /// All fields are copied one to one, as ExternalDirectoryResponseMapper does for a single
    /// directory. The Children dictionary instance is shared with the source, not copied.
    /// </summary>
    internal static ExternalDirectoryListItemResponse ToExternalDirectoryListItemResponse(this DirectoryExportViewModel directory)
    {
        return new ExternalDirectoryListItemResponse
        {
            Id = directory.Id,
            Name = directory.Name,
            IsPersonal = directory.IsPersonal,
            Description = directory.Description,
            AccessModifiers = directory.AccessModifiers is not null
                ? new ExternalDirectoryListItemResourceModifierResponse
                {
                    Self = directory.AccessModifiers.Self,
                    Children = directory.AccessModifiers.Children,
                    Parent = directory.AccessModifiers.Parent
                }
                : null
        };
    }
}
