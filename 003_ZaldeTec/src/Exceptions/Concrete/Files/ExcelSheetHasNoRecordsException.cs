/*
 * Business exception for an Excel sheet that yields no records; it carries nothing beyond a
 * message and an optional inner exception.
 */
namespace ZaldeTec.Exceptions.Concrete.Files;

/// <summary>
/// Sealed, so a catch handler matching this type never receives a subclass.
/// </summary>
public sealed class ExcelSheetHasNoRecordsException
        : Core.Exceptions.BusinessException
{
        //************************************************************
        //
        //  De-Constructors..
        //
        //************************************************************

        public ExcelSheetHasNoRecordsException() { }

        public ExcelSheetHasNoRecordsException(string message)
                : base(message)
        { }

        public ExcelSheetHasNoRecordsException(string message, Exception inner)
                : base(message, inner)
        { }
} // class ExcelSheetHasNoRecordsException
