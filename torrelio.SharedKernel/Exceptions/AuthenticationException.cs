/*
 * Authentication-failure exception in the 1xxx code range; BusinessException builds ErrorCode from
 * the optional particular code and falls back to 1000 without one.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class AuthenticationException : BusinessException 
    {
        protected override string PrefixErrorCode => "1";

        public AuthenticationException(string message) 
            : base(message, ErrorCodes.AuthenticationException)
        { } 

        public AuthenticationException(string message, System.Exception innerException) 
            : base(message, ErrorCodes.AuthenticationException, innerException)
        { }

        /// <summary>
        /// Particular code "42" gives "1042"; a null or empty code gives "1000".
        /// </summary>
        public AuthenticationException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.AuthenticationException)
        { }

        /// <summary>
        /// Protected, so only subclasses can pass a particular code together with an inner
        /// exception.
        /// </summary>
        protected AuthenticationException(string errorCode, string message, System.Exception innerException) 
            : base(errorCode, message, ErrorCodes.AuthenticationException, innerException) 
        { }
    }
}
