/*
 * Checks the payload embedded in this test assembly. PayloadLoader reads the manifest,
 * PayloadExtractor copies a listed item into a folder after checking its hash, and PayloadCheck
 * reduces all of it to Passed, Damaged or NoPayload. Damaged payloads are made by editing the
 * manifest text in memory and serving the files through MemorySource.
 */
using System.Text;
using Dramerel.App.Ivy.Setup.Installation;
using Dramerel.App.Ivy.Setup.Payload;

namespace Dramerel.App.Ivy.Setup.Tests;

public sealed class PayloadTests : IDisposable
{
    // This assembly embeds payload/ the way TorraBex embeds its payload folder.
    private readonly EmbeddedPayloadSource source = new(typeof(PayloadTests).Assembly);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temporary folder,
    /// deleted with its contents on Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("payload-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void EmbeddedPayloadLoadsExtractsAndPassesTheCheck()
    {
        // The null-forgiving operator assumes this assembly carries a payload; a build without one
        // loads null, as the last test shows.
        var manifest = PayloadLoader.Load(source)!;

        Assert.Equal(new PackageIdentity("Dramerel.App.Ivy", "CN=Dramerel", new PackageVersion(1, 4, 0, 0), "x64"), manifest.Package.Identity);
        // The manifest's first dependency must extract to exactly the bytes of the embedded
        // Runtime.appx.
        var file = PayloadExtractor.Extract(source, manifest.Dependencies[0], folder);
        Assert.Equal(Read("Runtime.appx"), File.ReadAllBytes(file.Path));
        Assert.Equal(PayloadCheck.Passed, PayloadCheck.Run(source));
    }

    [Fact]
    public void AFileWhoseHashDoesNotMatchFailsAndLeavesNothing()
    {
        // Only the hash is changed, so the failure can only come from the hash check.
        var package = PayloadLoader.Load(source)!.Package with { Sha256 = new string('0', 64) };

        var failure = Assert.Throws<SetupFailure>(() => PayloadExtractor.Extract(source, package, folder));

        Assert.Equal("SETUP-PAYLOAD-HASH", failure.Code);
        // A failed extraction leaves no file in the folder.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Theory]
    [InlineData("\"1.4.0.0\"", "\"1.4.0\"", "SETUP-PAYLOAD-VERSION")]
    [InlineData("webView2Bootstrapper", "webView2", "SETUP-PAYLOAD-MANIFEST")]
    [InlineData("Runtime.appx", "Runtime2.appx", "SETUP-PAYLOAD-MISSING")]
    public void ADamagedManifestIsAPayloadFailure(string from, string to, string code)
    {
        // Copies every embedded file into memory, so one manifest edit leaves the rest untouched.
        var files = source.Files.ToDictionary(file => file, Read);
        // The manifest is edited as text: a three-part version, a renamed key and a reference to a
        // file that isn't there each give their own code, and PayloadCheck reports all three as
        // Damaged.
        files[PayloadLoader.ManifestFile] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(files[PayloadLoader.ManifestFile]).Replace(from, to));
        var damaged = new MemorySource(files);

        Assert.Equal(code, Assert.Throws<SetupFailure>(() => PayloadLoader.Load(damaged)).Code);
        Assert.Equal(PayloadCheck.Damaged, PayloadCheck.Run(damaged));
    }

    [Fact]
    public void ABuildWithoutPayloadHasNone()
    {
        // TorraBex.dll itself is built here without a payload folder, like a developer build.
        var empty = new EmbeddedPayloadSource(typeof(PayloadLoader).Assembly);

        Assert.Null(PayloadLoader.Load(empty));
        Assert.Equal(PayloadCheck.NoPayload, PayloadCheck.Run(empty));
    }

    private byte[] Read(string file)
    {
        using var stream = source.Open(file);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    private sealed class MemorySource(Dictionary<string, byte[]> files) : IPayloadSource
    {
        public IReadOnlyCollection<string> Files => files.Keys;

        /// <summary>
        /// Each Open returns a new stream over the same bytes, so a file can be read more than
        /// once.
        /// </summary>
        public Stream Open(string file) => new MemoryStream(files[file]);
    }
}
