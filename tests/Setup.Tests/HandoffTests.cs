/*
 * Exercises the update handoff's wire format and setup's side of it. Argument lines are built and
 * parsed back, and newline-terminated messages are read from a stream that enforces a length limit
 * and UTF-8. A real named pipe links the two sides: the test's server stream plays the app that
 * started setup, and UpdateHandoff connects as the client. The pipe tests depend on order: the
 * server starts waiting before the client connects, and each message is written before the other
 * side reads it.
 */
using System.IO.Pipes;
using System.Text;
using Dramerel.App.Ivy.Services.Updates;
using Dramerel.App.Ivy.Setup.Update;

namespace Dramerel.App.Ivy.Setup.Tests;

public sealed class HandoffTests
{
    /// <summary>
    /// A well-formed argument line. {pipe} is replaced by a name from NewPipeName before parsing,
    /// since a literal name like the one in the fifth case below is rejected.
    /// </summary>
    private const string Valid = "--update --protocol 1 --handoff {pipe} --parent-pid 7 --parent-started 9 --package-version 1.4.0.0";

    [Fact]
    public void ArgumentsSurviveTheRoundTrip()
    {
        // Every field is set, including both flags, so the round trip covers the optional switches
        // too.
        var request = new IvyUpdateHandoffArguments(IvyUpdateHandoff.NewPipeName(), 4242, 133_000_000_000_000_000, "1.4.0.0", Restart: true, Relayed: true);

        Assert.True(IvyUpdateHandoff.TryParseArguments(IvyUpdateHandoff.BuildArguments(request), out var parsed, out var error));
        // Record equality compares every field, so any field lost in building or parsing fails
        // here.
        Assert.Equal(request, parsed);
        Assert.Empty(error);
    }

    /// <summary>
    /// Repeated flags, a repeated option, an unknown option, a missing value, a pipe name not made
    /// by NewPipeName and a three-part version are all argument errors; only an unsupported
    /// protocol number gets its own code.
    /// </summary>
    [Theory]
    [InlineData(Valid + " --restart --restart", "SETUP-UPDATE-ARGS")]
    [InlineData(Valid + " --parent-pid 7", "SETUP-UPDATE-ARGS")]
    [InlineData(Valid + " --verbose", "SETUP-UPDATE-ARGS")]
    [InlineData("--update --protocol 1 --handoff {pipe} --parent-pid 7 --parent-started 9 --package-version", "SETUP-UPDATE-ARGS")]
    [InlineData("--update --protocol 1 --handoff dramerel-update-1 --parent-pid 7 --parent-started 9 --package-version 1.4.0.0", "SETUP-UPDATE-ARGS")]
    [InlineData("--update --protocol 1 --handoff {pipe} --parent-pid 7 --parent-started 9 --package-version 1.4.0", "SETUP-UPDATE-ARGS")]
    [InlineData("--update --protocol 2 --handoff {pipe} --parent-pid 7 --parent-started 9 --package-version 1.4.0.0", "SETUP-UPDATE-PROTOCOL")]
    public void MalformedArgumentsFailWithTheirCode(string line, string code)
    {
        // Splitting on single spaces gives the same tokens a command line would for these lines.
        var args = line.Replace("{pipe}", IvyUpdateHandoff.NewPipeName()).Split(' ');

        // On failure the parsed result is null and the error holds the code.
        Assert.False(IvyUpdateHandoff.TryParseArguments(args, out var parsed, out var error));
        Assert.Null(parsed);
        Assert.Equal(code, error);
    }

    [Fact]
    public async Task MessagesAreReadInTurnAndBadLinesRejected()
    {
        // Six lines are read in turn from one stream. The trailing spaces after the second GO make
        // it Unknown rather than Go. The 255-byte line is exactly at the limit, so it parses as
        // Unknown instead of throwing.
        var stream = new MemoryStream(Encoding.UTF8.GetBytes($"HELLO 1 42\nREADY\nFAIL SETUP-UPDATE-BUSY\nGO\nGO  \n{new string('A', 255)}\n"));

        Assert.Equal(new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Hello, 42), await IvyUpdateHandoff.ReadAsync(stream, default));
        Assert.Equal(IvyUpdateHandoffKind.Ready, (await IvyUpdateHandoff.ReadAsync(stream, default))?.Kind);
        Assert.Equal("SETUP-UPDATE-BUSY", (await IvyUpdateHandoff.ReadAsync(stream, default))?.Code);
        Assert.Equal(IvyUpdateHandoffKind.Go, (await IvyUpdateHandoff.ReadAsync(stream, default))?.Kind);
        Assert.Equal(IvyUpdateHandoffKind.Unknown, (await IvyUpdateHandoff.ReadAsync(stream, default))?.Kind);
        // 255 bytes and the newline are the most a line may hold.
        Assert.Equal(IvyUpdateHandoffKind.Unknown, (await IvyUpdateHandoff.ReadAsync(stream, default))?.Kind);
        // At the end of the stream ReadAsync returns null rather than throwing.
        Assert.Null(await IvyUpdateHandoff.ReadAsync(stream, default));
        // One byte over the limit throws InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => IvyUpdateHandoff.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(new string('A', 256) + "\n")), default));
        // A line that is not valid UTF-8 also throws.
        await Assert.ThrowsAsync<InvalidDataException>(() => IvyUpdateHandoff.ReadAsync(new MemoryStream([0xC3, 0x28, (byte)'\n']), default));
        // Fail replaces text that isn't a code with SETUP-UPDATE-UNKNOWN instead of sending it.
        Assert.Equal("FAIL SETUP-UPDATE-UNKNOWN", IvyUpdateHandoff.Fail("not a code"));
    }

    [Fact]
    public async Task SetupFollowsWhatCleviAnswers()
    {
        // GO yields Go, and the HELLO the server read carries this process's id.
        var (decision, hello) = await ConverseAsync(IvyUpdateHandoff.Go);

        Assert.Equal(HandoffDecision.Go, decision);
        Assert.Equal(new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Hello, Environment.ProcessId), hello);
        Assert.Equal(HandoffDecision.Cancel, (await ConverseAsync(IvyUpdateHandoff.Cancel)).Decision);
        // A READY sent back is neither GO nor CANCEL, so the handoff counts as lost.
        Assert.Equal(HandoffDecision.Lost, (await ConverseAsync(IvyUpdateHandoff.Ready)).Decision);
        Assert.Equal(HandoffDecision.Lost, (await ConverseAsync(null)).Decision);
    }

    [Fact]
    public async Task AFailCodeArrivesAsSentAndAMissingPipeIsNoClevi()
    {
        var name = IvyUpdateHandoff.NewPipeName();
        // Waiting for the connection starts first and is awaited only after ConnectAsync returns,
        // so neither side holds up the other.
        using var clevi = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connecting = clevi.WaitForConnectionAsync();
        using var setup = await UpdateHandoff.ConnectAsync(name);
        await connecting;

        // The null-forgiving operator relies on ConnectAsync having reached the server.
        Assert.True(await setup!.SendAsync(IvyUpdateHandoff.Fail("SETUP-UPDATE-CONFLICT")));
        // The FAIL reads back with its code intact and a zero in the number field.
        Assert.Equal(new IvyUpdateHandoffMessage(IvyUpdateHandoffKind.Fail, 0, "SETUP-UPDATE-CONFLICT"), await IvyUpdateHandoff.ReadAsync(clevi, default));
        // A fresh name with no server behind it gives null after the connect timeout, not an
        // exception.
        Assert.Null(await UpdateHandoff.ConnectAsync(IvyUpdateHandoff.NewPipeName()));
    }

    // Plays Clevi: reads HELLO and READY, then answers, or closes the pipe for a null answer.
    private static async Task<(HandoffDecision Decision, IvyUpdateHandoffMessage? Hello)> ConverseAsync(string? answer)
    {
        var name = IvyUpdateHandoff.NewPipeName();
        using var clevi = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connecting = clevi.WaitForConnectionAsync();
        using var setup = await UpdateHandoff.ConnectAsync(name);
        await connecting;

        Assert.True(await setup!.SendAsync(IvyUpdateHandoff.Hello(Environment.ProcessId)));
        var hello = await IvyUpdateHandoff.ReadAsync(clevi, default);
        // ReadyAsync is started but not awaited, so it can send READY and wait for the answer
        // while this method reads READY and replies.
        var decision = setup.ReadyAsync();
        Assert.Equal(IvyUpdateHandoffKind.Ready, (await IvyUpdateHandoff.ReadAsync(clevi, default))?.Kind);
        // Disposing the server end ends setup's read; however that read ends, ReadyAsync reports
        // Lost.
        if (answer is null)
            clevi.Dispose();
        else
            await IvyUpdateHandoff.WriteAsync(clevi, answer, default);
        return (await decision, hello);
    }
}
