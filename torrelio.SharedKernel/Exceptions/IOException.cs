/*
 * Input/output exception in the 6xxx code range: prefix "6" plus the particular code padded to
 * three digits, or 6000 without one.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class IOException : BusinessException 
    {
        protected override string PrefixErrorCode => "6";

        public IOException(string message) : base(message, ErrorCodes.IOException)
        { }

        public IOException(string message, System.Exception innerException)
             : base(message, ErrorCodes.IOException, innerException)
        { }

        /// <summary>
        /// Particular code "12" gives "6012"; an invalid one gives "0".
        /// </summary>
        public IOException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.IOException)
        { }

        protected IOException(string errorCode, string message, System.Exception innerException)
            : base(errorCode, message, ErrorCodes.IOException, innerException)
        { }
    }
}
