/*
 * Base for the domain exceptions: each constructor turns an optional particular code into
 * ErrorCode by joining the subclass's one-digit PrefixErrorCode with the code zero-padded to three
 * digits. With no code, ErrorCode is the category's enum value as text. A code that is not zero to
 * three digits gives "0". GetErrorCode exposes the result through IBusinessException.
 */
using System.Text.RegularExpressions;

namespace torrelio.SharedKernel.Exceptions
{
    public abstract class BusinessException : System.Exception, IBusinessException
    {
        /// <summary>
        /// Read from the base constructors before any subclass constructor body runs, so overrides
        /// should return a constant.
        /// </summary>
        protected abstract string PrefixErrorCode { get; }
        public string ErrorCode { get; }
        protected BusinessException(string message, ErrorCodes categoryErrorCode)
            : base(message)
        {
            ErrorCode = FormatErrorCode(null, categoryErrorCode);
        }

        protected BusinessException(string particularErrorCode, string message, ErrorCodes categoryErrorCode)
            : base(message)
        {
            ErrorCode = FormatErrorCode(particularErrorCode, categoryErrorCode);
        }

        protected BusinessException(string message, ErrorCodes categoryErrorCode, System.Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = FormatErrorCode(null, categoryErrorCode);
        }

        protected BusinessException(string particularErrorCode, string message, ErrorCodes categoryErrorCode, System.Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = FormatErrorCode(particularErrorCode, categoryErrorCode);
        }

        /// <summary>
        /// Prefix "5" and code "7" give "5" + "007" = "5007"; a whitespace-only code fails the
        /// pattern and gives "0".
        /// </summary>
        private string FormatErrorCode(string errorCode, ErrorCodes errorCodes)
        {
            if (IsInValidFomatErrorCode(errorCode))
                return ((int)ErrorCodes.ErrorCodenvalidFormatException).ToString();
            else if (string.IsNullOrWhiteSpace(errorCode))
                return ((int)errorCodes).ToString();
            else 
                return PrefixErrorCode + errorCode.PadLeft(3, '0');
        }

        private bool IsInValidFomatErrorCode(string errorCode)
        {
            var regex = new Regex("^([0-9]{0,3})?$");
            return errorCode != null && !regex.IsMatch(errorCode);
        }

		public string GetErrorCode()
		{
			return this.ErrorCode; 
		}
	}
}
