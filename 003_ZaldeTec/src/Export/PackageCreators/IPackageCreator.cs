namespace ZaldeTec.Export.PackageCreators
{
    /// <summary>
    /// The common base of the export package creators (CSV, Excel); it declares no members of its own.
    /// </summary>
    public interface IPackageCreator
    {
    }
}
