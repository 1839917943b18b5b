using System.Collections.Generic;

namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    /// <summary>
    /// Raised when a formula names a data set that does not exist (or is not in the model); it
    /// carries the data set's name and leaves ErrorList empty.
    /// </summary>
    public sealed class FormulaNotFoundDatasetException : BaseFormulaException
    {
        public FormulaNotFoundDatasetException(string message, string entitySource) :
            base(message, new List<string>())
        {
            EntitySource = entitySource;
        }

        public string EntitySource { get; private set; }
    }
}
