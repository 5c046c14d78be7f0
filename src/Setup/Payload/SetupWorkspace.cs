namespace Dramerel.App.Ivy.Setup.Payload;

/// <summary>
/// A folder of its own under the user's temp folder for the files one run extracts. Held files stay
/// until disposal; disposing again is harmless.
/// </summary>
internal sealed class SetupWorkspace : IAsyncDisposable
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(250);
    private const int Attempts = 20;
    private readonly List<ExtractedFile> held = new();

    private SetupWorkspace(string directoryPath) => DirectoryPath = directoryPath;

    internal string DirectoryPath { get; }

    internal static SetupWorkspace Create() =>
        new(Directory.CreateTempSubdirectory("TorraBex-").FullName);

    internal ExtractedFile Hold(ExtractedFile file)
    {
        lock (held)
            held.Add(file);
        return file;
    }

    public async ValueTask DisposeAsync()
    {
        ExtractedFile[] files;
        lock (held)
        {
            files = held.ToArray();
            held.Clear();
        }

        // A file still in use (a scanner, a bootstrapper that has not quite exited) is tried again
        // for a few seconds; after that it stays behind with its folder.
        foreach (var file in files)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Delete(file.Path);
                    break;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    if (attempt == Attempts)
                        break;
                }
                await Task.Delay(RetryDelay).ConfigureAwait(false);
            }
        }

        try
        {
            Directory.Delete(DirectoryPath, recursive: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // 폴더를 지우지 못해도 설치 결과에는 영향이 없으므로 그대로 둔다.
        }
    }
}
