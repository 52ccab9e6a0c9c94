/*
 * Checks how the shared-kernel business exceptions build error codes from a category prefix and a
 * particular code.
 */
using torrelio.SharedKernel.Exceptions;
using ArgumentException = torrelio.SharedKernel.Exceptions.ArgumentException;
using IOException = torrelio.SharedKernel.Exceptions.IOException;

namespace Tests;

public class ExceptionsTests
{
    /// <summary>
    /// Traced for ArgumentException, whose prefix is 5: "7" is padded to 5007, and null or "" give
    /// 5000. "1234" (too long) and "7a" (not a number) both give "0".
    /// </summary>
    [Theory]
    [InlineData(null, "5000")]
    [InlineData("7", "5007")]
    [InlineData("", "5000")]
    [InlineData("1234", "0")]
    [InlineData("7a", "0")]
    public void ErrorCode_is_the_category_or_prefix_and_padded_code(string? particular, string expected)
    {
        var exception = particular == null ? new ArgumentException("message") : new ArgumentException(particular, "message");

        Assert.Equal(expected, exception.GetErrorCode());
    }

    [Fact]
    public void Each_category_has_its_own_prefix()
    {
        BusinessException[] exceptions = [new AuthenticationException("1", "m"), new SecurityException("1", "m"), new torrelio.SharedKernel.Exceptions.InvalidOperationException("1", "m"),
            new CommunicationException("1", "m"), new IOException("1", "m"), new LicenseException("1", "m"), new MonitoringException("1", "m")];

        // Prefix 5 is missing from this list because it belongs to ArgumentException, as the
        // theory above shows.
        Assert.Equal(["1001", "2001", "3001", "4001", "6001", "7001", "8001"], exceptions.Select(e => e.ErrorCode));
    }
}
