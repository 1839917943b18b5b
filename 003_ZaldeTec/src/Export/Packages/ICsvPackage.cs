namespace ZaldeTec.Export.Packages
{
    /// <summary>
    /// A CSV export: the package's rows and values as text, written out with a UTF-8 BOM.
    /// </summary>
    public interface ICsvPackage : IPackage
    {
    }
}
