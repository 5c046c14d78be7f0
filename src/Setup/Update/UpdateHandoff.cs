using System.IO.Pipes;
using Dramerel.App.Ivy.Services.Updates;

namespace Dramerel.App.Ivy.Setup.Update;

/// <summary>
/// Setup's side of the conversation with the Clevi that started it, over the pipe named by
/// --handoff: HELLO, then FAIL or READY, then Clevi's GO or CANCEL.
/// </summary>
internal sealed class UpdateHandoff : IDisposable
{
    private const int ConnectTimeoutMilliseconds = 5000;
    private readonly NamedPipeClientStream pipe;

    private UpdateHandoff(NamedPipeClientStream pipe) => this.pipe = pipe;

    // Null when the pipe can't be reached: the Clevi that asked is gone.
    internal static async Task<UpdateHandoff?> ConnectAsync(string pipeName)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds);
            return new UpdateHandoff(pipe);
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            return null;
        }
    }

    // False when Clevi has closed its end.
    internal async Task<bool> SendAsync(string message)
    {
        try
        {
            await IvyUpdateHandoff.WriteAsync(pipe, message, CancellationToken.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    // Sends READY and reads Clevi's answer; anything but GO or CANCEL means the handoff is lost.
    internal async Task<HandoffDecision> ReadyAsync()
    {
        if (!await SendAsync(IvyUpdateHandoff.Ready))
            return HandoffDecision.Lost;
        try
        {
            var answer = await IvyUpdateHandoff.ReadAsync(pipe, CancellationToken.None);
            return answer?.Kind switch
            {
                IvyUpdateHandoffKind.Go => HandoffDecision.Go,
                IvyUpdateHandoffKind.Cancel => HandoffDecision.Cancel,
                _ => HandoffDecision.Lost,
            };
        }
        // InvalidDataException, for a line too long or not UTF-8, is an IOException too.
        catch (IOException)
        {
            return HandoffDecision.Lost;
        }
    }

    public void Dispose() => pipe.Dispose();
}
