using System.Collections.Generic;

namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    /// <summary>
    /// Exception when references to an expression that were not met
    /// </summary>
    public sealed class FormulaParsingReferenceNotFoundException : BaseFormulaException
    {
        /// <summary>
        /// Initializes a FormulaParsingReferenceNotFoundException object
        /// </summary>
        /// <param name="errorList">A list of references that were not found</param>
        public FormulaParsingReferenceNotFoundException(List<string> errorList) : base("No reference objects were found:", errorList)
        {
        }
    }
}
