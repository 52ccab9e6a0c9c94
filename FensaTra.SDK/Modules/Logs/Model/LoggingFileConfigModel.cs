/*
 * Groups the file size limit, file log level and retained file count, all set together by the
 * constructor. The size is an int, so it cannot exceed 2147483647 bytes, while LogService stores
 * sizes as long.
 */
namespace FensaTra.SDK.Modules.Logs.Model;

internal class LoggingFileConfigModel
{
    public int FileSizeLimitBytes { get; set; }
    public LoggingLevelEnum LoggingLevelFile { get; set; }
    public int RetainedFileCountLimit { get; set; }

    public LoggingFileConfigModel(
        int fileSizeLimitBytes,
        LoggingLevelEnum loggingLevelFile,
        int retainedFileCountLimit)
    {
        FileSizeLimitBytes = fileSizeLimitBytes;
        LoggingLevelFile = loggingLevelFile;
        RetainedFileCountLimit = retainedFileCountLimit;
    }
}
