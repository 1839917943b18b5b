/*
 * Business exception for a data source restriction that cannot be found; it adds no state and only
 * forwards a message and an inner exception to BusinessException.
 */
namespace ZaldeTec.Exceptions.Concrete.DataSource;

public class DataSourceRestrictionNotFoundException
        : Core.Exceptions.BusinessException
{
        //************************************************************
        //
        //  De-Constructors..
        //
        //************************************************************

        public DataSourceRestrictionNotFoundException() { }

        /// <summary>
        /// Message-only form, for a failure that no lower-level exception caused.
        /// </summary>
        public DataSourceRestrictionNotFoundException(string message) 
                : base(message) { }

        public DataSourceRestrictionNotFoundException(string message, Exception inner) 
                : base(message, inner) { }
} // class DataSourceRestrictionNotFoundException
