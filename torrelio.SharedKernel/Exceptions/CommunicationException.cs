/*
 * Communication-failure exception in the 4xxx code range: ErrorCode is "4" plus a three-digit
 * particular code, or 4000 when none is given.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class CommunicationException : BusinessException 
    {
        protected override string PrefixErrorCode => "4";

        public CommunicationException(string message) 
            : base(message, ErrorCodes.CommunicationException)
        { }
        
        public CommunicationException(string message, System.Exception innerException) 
            : base(message, ErrorCodes.CommunicationException, innerException)
        { }

        /// <summary>
        /// Particular code "5" gives "4005"; "abc" or "1234" gives "0" because only zero to three
        /// digits pass the pattern.
        /// </summary>
        public CommunicationException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.CommunicationException)
        { }

        protected CommunicationException(string errorCode, string message, System.Exception innerException)
                        : base(errorCode, message, ErrorCodes.CommunicationException, innerException)
        { }
    }
}
