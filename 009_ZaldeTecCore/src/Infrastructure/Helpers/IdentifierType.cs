namespace ZaldeTec.Core.Infrastructure.Helpers
{
    /// <summary>
    /// Provides an expected and default target type of UI
    /// </summary>
    public enum IdentifierType : ushort
    {
        /// <summary>
        /// Undefined = 0 is the value of any unset field of this type.
        /// </summary>
        Undefined = 0,
        Dataset = 1,
        Datasource = 2,
    }
}
