using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Formulas.GardeBex.Exceptions
{
    /// <summary>
    /// A general exception when working with a formula.
    /// </summary>
    public class BaseFormulaException : Exception
    {
        /// <summary>
        /// Initializes a BaseFormulaException object
        /// </summary>
        /// <param name="message">A message describing the reason for the exception.</param>
        public BaseFormulaException(string message) : this(message, new List<string>()) { }

        /// <summary>
        /// A constructor with a list of errors.
        /// </summary>
        /// <param name="message">A message describing the reason for the exception.</param>
        /// <param name="errorList">A list of errors.</param>
        protected BaseFormulaException(string message, List<string> errorList) : base(message)
        {
            // The single-argument constructor passes an empty list, so ErrorList is never null
            // when set through these constructors.
            ErrorList = errorList;
        }

        /// <summary>
        /// Unordered list of errors.
        /// </summary>
        public List<string> ErrorList { get; private set; }

        /// <summary>
        /// Creates and returns a string representation of the current exception.
        /// </summary>
        /// <returns>String represents the current exception. </returns>
        public override string ToString()
        {
            // The message is followed directly by the errors joined with CRLF, with no separator
            // before the first error; the stack trace is not included.
            return string.Join("\r\n", new string[]
            {
                Message + string.Join("\r\n", ErrorList)
            });
        }
    }
}
