using System.Text.Json;
using Dramerel.App.Ivy.Setup.Installation;

namespace Dramerel.App.Ivy.Setup.Payload;

/// <summary>
/// Reads manifest.json from the payload. A payload with no files at all is a developer build and
/// gives null; anything else that is not a whole, readable manifest is a SETUP-PAYLOAD failure.
/// </summary>
internal static class PayloadLoader
{
    internal const string ManifestFile = "manifest.json";

    internal static PayloadManifest? Load(IPayloadSource source)
    {
        if (source.Files.Count == 0)
            return null;
        if (!source.Files.Contains(ManifestFile))
            throw SetupFailure.Payload("SETUP-PAYLOAD-MANIFEST");

        PayloadManifest manifest;
        try
        {
            using var stream = source.Open(ManifestFile);
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            var package = root.GetProperty("package");
            var identity = package.GetProperty("identity");
            if (!PackageVersion.TryParse(identity.GetProperty("version").GetString(), out var version))
                throw SetupFailure.Payload("SETUP-PAYLOAD-VERSION");
            var file = Item(package);
            manifest = new PayloadManifest(
                new PayloadPackage(file.File, file.Size, file.Sha256, new PackageIdentity(
                    Text(identity, "name"), Text(identity, "publisher"), version, Text(identity, "architecture"))),
                root.GetProperty("dependencies").EnumerateArray().Select(Item).ToList(),
                Item(root.GetProperty("webView2Bootstrapper")));
        }
        // A missing field, a value of the wrong kind and broken JSON all mean the same to the user.
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw SetupFailure.Payload("SETUP-PAYLOAD-MANIFEST");
        }

        if (!manifest.Items.All(item => source.Files.Contains(item.File)))
            throw SetupFailure.Payload("SETUP-PAYLOAD-MISSING");
        return manifest;
    }

    private static PayloadItem Item(JsonElement element) =>
        new(Text(element, "file"), element.GetProperty("size").GetInt64(), Text(element, "sha256"));

    private static string Text(JsonElement element, string name) =>
        element.GetProperty(name).GetString() is { Length: > 0 } value
            ? value
            : throw new FormatException("The manifest value " + name + " is empty.");
}
