using System.IO.Compression;
using System.Reflection;

namespace Dramerel.App.Ivy.Setup.Payload;

// The archive embedded in the single-file build: one zip stored as a manifest resource of the
// assembly. A build without a payload folder embeds none, and then the source holds no files.
internal sealed class EmbeddedPayloadSource : IPayloadSource
{
    internal const string ResourceName = "payload.zip";

    private readonly ZipArchive? archive;

    internal EmbeddedPayloadSource(Assembly assembly)
    {
        var stream = assembly.GetManifestResourceStream(ResourceName);
        archive = stream is null ? null : new ZipArchive(stream, ZipArchiveMode.Read);
        // Folder entries have an empty Name and are not files of the payload.
        Files = archive?.Entries.Where(entry => entry.Name.Length > 0).Select(entry => entry.FullName).ToList()
            ?? new List<string>();
    }

    public IReadOnlyCollection<string> Files { get; }

    public Stream Open(string file) =>
        archive?.GetEntry(file)?.Open() ?? throw new FileNotFoundException("The payload has no such file.", file);
}
