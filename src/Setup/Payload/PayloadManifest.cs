using Dramerel.App.Ivy.Setup.Installation;

namespace Dramerel.App.Ivy.Setup.Payload;

// One file of the payload, with the size and SHA-256 (hex) that extraction checks.
internal record PayloadItem(string File, long Size, string Sha256);

// The Clevi package: a payload file that also carries the identity it installs as.
internal sealed record PayloadPackage(string File, long Size, string Sha256, PackageIdentity Identity)
    : PayloadItem(File, Size, Sha256);

// What manifest.json at the payload's root names: the package, the packages it depends on and the
// WebView2 bootstrapper.
internal sealed record PayloadManifest(
    PayloadPackage Package,
    IReadOnlyList<PayloadItem> Dependencies,
    PayloadItem WebView2Bootstrapper)
{
    internal IEnumerable<PayloadItem> Items => [Package, .. Dependencies, WebView2Bootstrapper];
}
