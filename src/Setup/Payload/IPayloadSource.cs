using System.Collections.Generic;
using System.IO;

namespace Dramerel.App.Ivy.Setup.Payload;

// Where the setup program's package files come from: the folder layout beside Setup, or the archive
// embedded in the single-file build. The file writer neither knows nor cares which it is reading:
// same relative paths, same bytes.
internal interface IPayloadSource
{
    // The payload's relative paths, "/"-separated.
    IReadOnlyCollection<string> Files { get; }

    // Opens one file, readable from the start; the caller disposes the stream.
    Stream Open(string file);
}
