/*
 * Business exception for a required token that is absent, recording the memory key, the receive
 * action that needed the token and the authentication scheme. Three constructors set the same
 * three read-only fields. They differ only in whether a message and an inner exception reach
 * BusinessException.
 */
using ZaldeTec.UserAuth.Verifications.Enums;

namespace ZaldeTec.Exceptions.Concrete;

/// <summary>
/// This exception is thrown, whenever a specific token is not present during  
/// an operation that requires that token.
/// </summary>
public sealed class TokenMissingException
        : Core.Exceptions.BusinessException
{
        //************************************************************
        //
        //  Public fields..
        //
        //************************************************************
                
        public readonly string MemoryKey;
        /// <summary>
        /// Like MemoryKey, this field is readonly, so only a constructor can assign it, and every
        /// constructor sets all three fields.
        /// </summary>
        public readonly SerializationTypes.Enums.ActionReceiveToken Action;
        public readonly AuthenticationScheme Scheme;
                
        //************************************************************
        //
        //  De-Constructors..
        //
        //************************************************************

        public TokenMissingException(
                string memoryKey, 
                SerializationTypes.Enums.ActionReceiveToken action,
                AuthenticationScheme scheme)
        {
                MemoryKey = memoryKey;
                Action = action;
                Scheme = scheme;
        } // constructor
                
        /// <summary>
        /// Here the scheme parameter is named tokenType, but it is stored in Scheme, just as in the
        /// first constructor.
        /// </summary>
        public TokenMissingException(
                string message, 
                string memoryKey, 
                SerializationTypes.Enums.ActionReceiveToken action,
                AuthenticationScheme tokenType)
                : base(message)
        {
                MemoryKey = memoryKey;
                Action = action;
                Scheme = tokenType;
        } // constructor

        /// <summary>
        /// Sets the same fields as the others and keeps the causing exception as the inner
        /// exception, so its stack trace survives.
        /// </summary>
        public TokenMissingException(
                string message,
                Exception inner,
                string memoryKey,
                SerializationTypes.Enums.ActionReceiveToken action,
                AuthenticationScheme tokenType) 
                : base(message, inner)
        {
                MemoryKey = memoryKey;
                Action = action;
                Scheme = tokenType;
        } // constructor

} // class TokenMissingException
