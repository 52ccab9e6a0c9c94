/*
 * Invalid-operation exception in the 3xxx code range; ErrorCode is "3" plus a three-digit
 * particular code, or 3000 when none is passed.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class InvalidOperationException : BusinessException
    {
        protected override string PrefixErrorCode => "3";

        public InvalidOperationException(string message) 
            : base(message, ErrorCodes.InvalidOperationException)
        { }

        public InvalidOperationException(string message, System.Exception innerException) 
            : base(message, ErrorCodes.InvalidOperationException, innerException)
        { }

        /// <summary>
        /// Particular code "9" gives "3009"; an empty string counts as absent and gives "3000".
        /// </summary>
        public InvalidOperationException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.InvalidOperationException)
        { }   

        /// <summary>
        /// Protected: only subclasses combine a particular code with an inner exception.
        /// </summary>
        protected InvalidOperationException(string errorCode, string message, System.Exception innerException)
            : base(errorCode, message, ErrorCodes.InvalidOperationException, innerException)
        { }   
    }
}
