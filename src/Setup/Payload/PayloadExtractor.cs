using System.Security.Cryptography;
using Dramerel.App.Ivy.Setup.Installation;

namespace Dramerel.App.Ivy.Setup.Payload;

internal sealed record ExtractedFile(string Path);

internal static class PayloadExtractor
{
    /// <summary>
    /// Copies one payload file into the folder, checking its size and SHA-256 on the way. A file that
    /// does not match, or a cancelled copy, is deleted before the exception leaves.
    /// </summary>
    internal static ExtractedFile Extract(
        IPayloadSource source,
        PayloadItem item,
        string directoryPath,
        CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(directoryPath, Path.GetFileName(item.File));
        try
        {
            using var input = source.Open(item.File);
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stops at the first byte past the expected size instead of copying a larger file.
                total += read;
                if (total > item.Size)
                    throw SetupFailure.Payload("SETUP-PAYLOAD-SIZE");
                hash.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
            if (total != item.Size)
                throw SetupFailure.Payload("SETUP-PAYLOAD-SIZE");
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), item.Sha256, StringComparison.OrdinalIgnoreCase))
                throw SetupFailure.Payload("SETUP-PAYLOAD-HASH");
        }
        catch
        {
            File.Delete(path);
            throw;
        }
        return new ExtractedFile(path);
    }
}
