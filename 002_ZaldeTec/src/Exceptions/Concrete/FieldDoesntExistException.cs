using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete
{
    /// <summary>
    /// The exception that is thrown when some field won't find
    /// </summary>
    public sealed class FieldDoesntExistException : BusinessException
    {
        public string FieldAlias { get; set; }
        public string Formula { get; set; }

        /// <summary>
        /// Both values stay publicly settable after construction. The message is the base default.
        /// </summary>
        public FieldDoesntExistException(string fieldAlias, string formula) : base()
        {
            FieldAlias = fieldAlias;
            Formula = formula;
        }
    }
}
