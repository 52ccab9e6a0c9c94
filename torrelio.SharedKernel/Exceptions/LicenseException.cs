/*
 * License exception in the 7xxx code range: prefix "7" plus the particular code padded to three
 * digits, or 7000 without one.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public class LicenseException : BusinessException
    {
        protected override string PrefixErrorCode => "7";

        public LicenseException(string message)
            : base(message, ErrorCodes.LicenseException)
        { }

        public LicenseException(string message, System.Exception innerException) 
            : base(message, ErrorCodes.LicenseException, innerException)
        { }

        /// <summary>
        /// Particular code "100" gives "7100"; "1000" has four digits and gives "0".
        /// </summary>
        public LicenseException(string errorCode, string message) 
            : base(errorCode, message, ErrorCodes.LicenseException)
        { }

        protected LicenseException(string errorCode, string message, System.Exception innerException)
            : base(errorCode, message, ErrorCodes.LicenseException, innerException)
        { }
    }
}
