/*
 * Category codes: each category's value is its subclass's prefix digit times 1000, and 0 marks a
 * particular code in an invalid format.
 */
namespace torrelio.SharedKernel.Exceptions
{
    public enum ErrorCodes
    {
        ErrorCodenvalidFormatException = 0,
        AuthenticationException = 1000,
        SecurityException = 2000,
        InvalidOperationException = 3000,
        CommunicationException = 4000,
        ArgumentException = 5000,
        IOException = 6000,
        LicenseException = 7000,
        MonitoringException = 8000
    }
}
