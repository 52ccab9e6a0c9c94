/*
 * String and address checks that return Result values instead of throwing, so setup code can chain
 * its validations. Failures use the shared kernel's ArgumentException and IOException through the
 * aliases.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;
using ArgumentException = torrelio.SharedKernel.Exceptions.ArgumentException;
using IOException = torrelio.SharedKernel.Exceptions.IOException;

namespace FensaTra.SDK.Common.Helpers;

internal static class StringExtensions
{
    public static Result<BusinessException, Unit> ValidateByRegex(this string value, string pattern)
        => Regex.IsMatch(value, pattern) ? Unit.Successful : new ArgumentException($"The value '{value}' does not match the pattern {pattern}.");

    /// <summary>
    /// Checks that the folder can be written: it is created when missing, and a file is written and deleted in it.
    /// </summary>
    public static Result<BusinessException, Unit> CheckAccessControl(this string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // A random probe name keeps parallel checks from colliding and never overwrites an
            // existing file.
            var probe = Path.Combine(folder, $".access-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return Unit.Successful;
        }
        catch (Exception exception)
        {
            // Any failure (permission, bad path or locked file) becomes an IOException wrapping
            // the cause.
            return new IOException($"The work folder {folder} cannot be written: {exception.Message}", exception);
        }
    }

    public static Result<BusinessException, Unit> CheckPathLength(this string path, bool useFullPath)
    {
        // GetFullPath resolves a relative path against the current directory, so the measured
        // length can exceed the input's.
        var checkedPath = useFullPath ? Path.GetFullPath(path) : path;
        // On Windows 260 is the classic MAX_PATH. The check is strict, so a 260-character path
        // fails there and a 259-character one passes.
        var maximum = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? 260 : 4096;
        return checkedPath.Length < maximum ? Unit.Successful : new ArgumentException($"The path {checkedPath} is longer than {maximum - 1} characters.");
    }

    /// <summary>
    /// Converts an absolute http(s) address to a Uri ending in '/', so that relative routes add to its path.
    /// </summary>
    public static Result<BusinessException, Uri> TryToUri(this string? value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.EndsWith('/') ? value : value + "/", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return new ArgumentException($"'{value}' is not a valid http or https address.");
        }

        return uri;
    }

    public static bool IsEqual(this Uri? uri, Uri? other)
        => uri == null || other == null ? uri == other : Uri.Compare(uri, other, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;

    public static bool IsIPV4(this IPAddress address) => address.AddressFamily == AddressFamily.InterNetwork;

    public static bool IsIPV6(this IPAddress address) => address.AddressFamily == AddressFamily.InterNetworkV6;

    public static string ConcatenateStrings(this IEnumerable<string> values, string separator) => string.Join(separator, values);
}
