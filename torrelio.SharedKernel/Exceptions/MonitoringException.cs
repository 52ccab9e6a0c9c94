/*
 * Monitoring exception in the 8xxx code range: prefix "8" plus a three-digit particular code, or
 * 8000 when none is given.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class MonitoringException : BusinessException 
    {
        protected override string PrefixErrorCode => "8";

        public MonitoringException(string message) 
            : base(message, ErrorCodes.MonitoringException)
        { }

        public MonitoringException(string message, System.Exception innerException) 
             : base(message, ErrorCodes.MonitoringException, innerException)
        { }

        /// <summary>
        /// Particular code "3" gives "8003"; a null code falls back to "8000".
        /// </summary>
        public MonitoringException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.MonitoringException)
        { }
        /// <summary>
        /// Protected, so only subclasses can pass both a particular code and an inner exception.
        /// </summary>
        protected MonitoringException(string errorCode, string message, System.Exception innerException)
             : base(errorCode, message, ErrorCodes.MonitoringException, innerException)
        { }
    }
}
