/*
 * Argument-error exception whose codes fall in the 5xxx range: prefix "5" plus a three-digit
 * particular code, or 5000 when none is given.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class ArgumentException : BusinessException 
    {
        protected override string PrefixErrorCode => "5";

        public ArgumentException(string message) : base(message, ErrorCodes.ArgumentException)
        { }

        public ArgumentException(string message, System.Exception innerException) 
            : base(message, ErrorCodes.ArgumentException, innerException)
        { }

        /// <summary>
        /// Particular code "7" gives ErrorCode "5007"; a non-digit or four-digit code gives "0".
        /// </summary>
        public ArgumentException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.ArgumentException)
        { }

        protected ArgumentException(string errorCode, string message, System.Exception innerException)
            : base(errorCode, message, ErrorCodes.ArgumentException, innerException)
        { }
    }
}
