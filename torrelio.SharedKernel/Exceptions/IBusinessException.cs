/*
 * Lets callers read a business exception's formatted error code.
 */
namespace torrelio.SharedKernel.Exceptions
{
	public interface IBusinessException
	{
		string GetErrorCode();
	}
}
