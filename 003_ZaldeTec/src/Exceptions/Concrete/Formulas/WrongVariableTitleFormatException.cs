/*
 * Business exception for a formula variable title in the wrong format; it also implements
 * ILocalizable and exposes a fixed localization key instead of taking a message.
 */
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.Concrete.Formulas;

/// <summary>
/// Only a parameterless constructor exists, so no message or inner exception can be passed in, and
/// every instance returns the same key "WrongVariableTitleFormat".
/// </summary>
public sealed class WrongVariableTitleFormatException
        : Core.Exceptions.BusinessException,
          ILocalizable
{
        //************************************************************
        //
        //  Implemented Interface
        //      ILocalizable
        //
        //************************************************************

        #region ILocalizable

        public string LocalizationKey => "WrongVariableTitleFormat";

        #endregion // ILocalizable

        //************************************************************
        //
        //  De-Constructors..
        //
        //************************************************************

        public WrongVariableTitleFormatException() { }
} // class WrongVariableTitleFormatException
