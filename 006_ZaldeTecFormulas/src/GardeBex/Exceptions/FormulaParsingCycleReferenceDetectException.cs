using System.Collections.Generic;

namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    /// <summary>
    /// Detection of cyclic replacement exception 
    /// </summary>
    public sealed class FormulaParsingCycleReferenceDetectException : BaseFormulaException
    {
        /// <summary>
        /// Initializes a FormulaParsingCycleReferenceDetectException object
        /// </summary>
        /// <param name="errorList">A list of formulas references that were found in a cyclic replacement</param>
        public FormulaParsingCycleReferenceDetectException(List<string> errorList) : base("Cyclic entries are found in the formula", errorList)
        {
        }
    }
}
