namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    /// <summary>
    /// Expression syntax or semantics exception
    /// </summary>
    public sealed class FormulaSyntaxException : BaseFormulaException
    {
        /// <summary>
        /// Initializes a FormulaSyntaxException object
        /// </summary>
        /// <param name="message">A message describing the reason for the exception.</param>
        public FormulaSyntaxException(string message) : this(null, message)
        {
        }

        /// <summary>
        /// Initializes a FormulaSyntaxException object
        /// </summary>
        /// <param name="sourceFormula">Generating raw entry into an expression field</param>
        /// <param name="message">A message describing the reason for the exception.</param>
        public FormulaSyntaxException(string sourceFormula, string message) : base(message)
        {
            // The constructor taking only a message passes null, so SourceFormula is null unless
            // it is set later through its public setter, as it is for every FormulaSyntaxException
            // the generator throws.
            SourceFormula = sourceFormula;
        }

        /// <summary>
        /// Generating raw entry into an expression field
        /// </summary>
        public string SourceFormula { get; set; }
    }
}
