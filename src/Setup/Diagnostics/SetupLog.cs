/*
 * Writes timestamped setup log lines to one file per run under the local application data folder,
 * and drops them silently when that folder or file cannot be written. Create fixes the directory
 * and file path once. Info and Error build a message and pass it to Write, which takes a lock so
 * concurrent appends never interleave. A failed write never reaches the caller.
 */
using System.Globalization;
using System.Text;

namespace Dramerel.App.Ivy.Setup.Diagnostics;

internal sealed class SetupLog
{
    /// <summary>
    /// Serializes appends from every thread that shares this instance.
    /// </summary>
    private readonly object gate = new();

    private SetupLog(string directoryPath, string? filePath)
    {
        DirectoryPath = directoryPath;
        FilePath = filePath;
    }

    internal string DirectoryPath { get; }

    internal string? FilePath { get; }

    internal static SetupLog Create()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dramerel",
            "Setup",
            "Logs");

        try
        {
            Directory.CreateDirectory(directory);
            // The name joins local time to the second with the process id, in the form
            // setup-yyyyMMdd-HHmmss-pid.log, so two runs in the same second still get separate
            // files.
            var fileName = string.Create(
                CultureInfo.InvariantCulture,
                $"setup-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            return new SetupLog(directory, Path.Combine(directory, fileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // DirectoryPath is still reported, but with a null FilePath, Write discards every
            // message.
            return new SetupLog(directory, null);
        }
    }

    internal void Info(string message) => Write("INFO", message);

    internal void Error(string message, Exception exception)
    {
        // Produces "message | type hr=0x........ | exception message", then the stack trace on the
        // next line. The unchecked uint cast prints negative HResults as hex, so -2147024891
        // becomes hr=0x80070005.
        var detail = new StringBuilder(message)
            .Append(" | ")
            .Append(exception.GetType().FullName)
            .Append(" hr=0x")
            .Append(unchecked((uint)exception.HResult).ToString("X8", CultureInfo.InvariantCulture))
            .Append(" | ")
            .Append(exception.Message)
            .AppendLine()
            .Append(exception.StackTrace);
        Write("ERROR", detail.ToString());
    }

    private void Write(string level, string message)
    {
        if (FilePath is null)
            return;

        // The "O" format gives a round-trip timestamp that includes the local UTC offset.
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:O} [{level}] {message}{Environment.NewLine}");

        lock (gate)
        {
            try
            {
                File.AppendAllText(FilePath, line, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 로그는 베스트 에포트다. 파일을 못 쓸 때문에 설치 자체를 실패시키지 않는다.
            }
        }
    }
}
