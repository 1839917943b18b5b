/*
 * Business exception signalling that a data set was not saved; its constructors only forward a
 * message and an inner exception to BusinessException.
 */
namespace ZaldeTec.Exceptions.Concrete.DataSet;

public class DataSetNotSavedException
        : Core.Exceptions.BusinessException
{
        //************************************************************
        //
        //  De-Constructors..
        //
        //************************************************************

        public DataSetNotSavedException() { }

        public DataSetNotSavedException(string message) : base(message) { }

        /// <summary>
        /// Keeps the underlying failure as the inner exception so its stack trace is not lost.
        /// </summary>
        public DataSetNotSavedException(string message, Exception inner)
                : base(message, inner)
        { }
} // class DataSetNotSavedException
