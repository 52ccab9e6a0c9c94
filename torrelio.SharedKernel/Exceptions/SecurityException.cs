/*
 * Security exception in the 2xxx code range: prefix "2" plus the particular code padded to three
 * digits, or 2000 without one.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class SecurityException : BusinessException
    {
        protected override string PrefixErrorCode => "2";

        public SecurityException(string message) 
            : base(message, ErrorCodes.SecurityException)
        { }
        
        public SecurityException(string message, System.Exception innerException) 
            : base(message, ErrorCodes.SecurityException, innerException)
        { }

        /// <summary>
        /// Particular code "45" gives "2045"; a code with a sign, such as "-1", fails the digit
        /// pattern and gives "0".
        /// </summary>
        public SecurityException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.SecurityException)
        { }

        protected SecurityException(string errorCode, string message, System.Exception innerException)
                : base(errorCode, message, ErrorCodes.SecurityException, innerException)
        { }
    }
}
