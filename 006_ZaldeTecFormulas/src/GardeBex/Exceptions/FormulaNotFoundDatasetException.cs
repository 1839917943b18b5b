namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    /// <summary>
    /// Raised when a formula names a data set that the application's model does not hold; it
    /// carries that data set name.
    /// </summary>
    public sealed class FormulaNotFoundDatasetException : BaseFormulaException
    {
        public FormulaNotFoundDatasetException(string message, string entitySource) : base(message)
        {
            EntitySource = entitySource;
        }

        /// <summary>
        /// Name of the data set that was not found.
        /// </summary>
        public string EntitySource { get; }
    }
}
